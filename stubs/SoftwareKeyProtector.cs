// Stand-in for DPAPI (the Windows layer's user-bound IKeyProtector), which runs only on Windows.
// It protects for real, with AES-GCM under a random key of its own that lives as long as the
// instance: what one instance protects, only that instance can read back.
using System.Security.Cryptography;
using PelneDex.Core.Storage;

namespace PelneDex.Stubs;

/// <summary>Authenticated encryption under a key held in memory. Format: [nonce:12][tag:16][ciphertext].</summary>
public sealed class SoftwareKeyProtector : IKeyProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        var output = new byte[NonceSize + TagSize + plaintext.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceSize));
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(output.AsSpan(0, NonceSize), plaintext, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    /// <exception cref="CryptographicException">The payload is too short, altered, or from another key.</exception>
    public byte[] Unprotect(ReadOnlySpan<byte> protectedPayload)
    {
        if (protectedPayload.Length < NonceSize + TagSize) throw new CryptographicException("SoftwareKeyProtector");
        var plaintext = new byte[protectedPayload.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        aes.Decrypt(protectedPayload[..NonceSize], protectedPayload[(NonceSize + TagSize)..],
            protectedPayload.Slice(NonceSize, TagSize), plaintext);
        return plaintext;
    }
}
