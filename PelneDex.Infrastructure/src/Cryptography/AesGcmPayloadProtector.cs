/*
 * Encrypts and decrypts byte payloads with AES-GCM under a key taken from MasterKeyProvider at
 * construction, and one AesGcm instance serves every call. Protect and Unprotect share the layout
 * fixed by the constants, so changing a size or the version byte on one side changes what the
 * other accepts.
 */
using System.Security.Cryptography;
using PelneDex.Core.Storage;

namespace PelneDex.Infrastructure.Cryptography;

/// <summary>
/// AES-256-GCM envelope. Format: [version:1][nonce:12][tag:16][ciphertext].
/// The version byte is bound as associated data so it cannot be tampered with.
/// </summary>
public sealed class AesGcmPayloadProtector : IPayloadProtector, IDisposable
{
    private const byte FormatVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly AesGcm _aes;

    public AesGcmPayloadProtector(MasterKeyProvider keyProvider)
    {
        // The raw key is needed only to build the AesGcm instance, so the finally block wipes the
        // local buffer even when construction throws.
        byte[] key = keyProvider.GetOrCreate();
        try
        {
            _aes = new AesGcm(key, TagSize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        // Ciphertext is as long as the plaintext, so a 100-byte plaintext yields 1 + 12 + 16 + 100
        // = 129 bytes.
        byte[] output = new byte[1 + NonceSize + TagSize + plaintext.Length];
        output[0] = FormatVersion;
        Span<byte> nonce = output.AsSpan(1, NonceSize);
        Span<byte> tag = output.AsSpan(1 + NonceSize, TagSize);
        Span<byte> ciphertext = output.AsSpan(1 + NonceSize + TagSize);

        // Each call draws a fresh random nonce, because reusing a nonce under the same key breaks
        // GCM's guarantees.
        RandomNumberGenerator.Fill(nonce);
        // Byte 0 goes in as associated data, so the version is authenticated but not encrypted.
        _aes.Encrypt(nonce, plaintext, ciphertext, tag, output.AsSpan(0, 1));
        return output;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedPayload)
    {
        // The shortest valid input is 29 bytes, which is the encryption of an empty plaintext.
        if (protectedPayload.Length < 1 + NonceSize + TagSize || protectedPayload[0] != FormatVersion)
        {
            throw new CryptographicException("The protected payload has an unsupported format.");
        }

        ReadOnlySpan<byte> nonce = protectedPayload.Slice(1, NonceSize);
        ReadOnlySpan<byte> tag = protectedPayload.Slice(1 + NonceSize, TagSize);
        ReadOnlySpan<byte> ciphertext = protectedPayload[(1 + NonceSize + TagSize)..];
        byte[] plaintext = new byte[ciphertext.Length];
        // Decrypt throws a CryptographicException when the tag fails against nonce, ciphertext or
        // version byte, so an altered payload never yields plaintext.
        _aes.Decrypt(nonce, ciphertext, tag, plaintext, protectedPayload[..1]);
        return plaintext;
    }

    public void Dispose()
    {
        _aes.Dispose();
    }
}
