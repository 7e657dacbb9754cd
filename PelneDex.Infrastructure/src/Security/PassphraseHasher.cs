/*
 * Turns a passphrase into a salted PBKDF2-SHA256 secret and later checks a passphrase against it,
 * storing the salt and iteration count with the hash so a check repeats the same derivation.
 */
namespace PelneDex.Infrastructure.Security;

using System;
using System.Security.Cryptography;
using System.Text;

public sealed record PassphraseSecret(int Version, int Iterations, byte[] Salt, byte[] Hash);

public static class PassphraseHasher
{
    public const int MinimumLength = 4;
    private const int CurrentVersion = 1;
    private const int DefaultIterations = 210000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static PassphraseSecret Create(string passphrase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Derive(passphrase, salt, DefaultIterations);
        return new PassphraseSecret(CurrentVersion, DefaultIterations, salt, hash);
    }

    public static bool Verify(string passphrase, PassphraseSecret secret)
    {
        // An empty passphrase, salt or hash never verifies.
        if (string.IsNullOrEmpty(passphrase) || secret.Salt.Length == 0 || secret.Hash.Length == 0)
        {
            return false;
        }
        // Uses the secret's own iteration count, so secrets made with other counts still verify.
        var candidate = Derive(passphrase, secret.Salt, secret.Iterations);
        try
        {
            // The time taken does not depend on where the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(candidate, secret.Hash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(candidate);
        }
    }

    private static byte[] Derive(string passphrase, byte[] salt, int iterations)
    {
        // Compatibility normalization makes equivalent text, such as a precomposed or a combined
        // accented letter, give the same bytes.
        var normalized = Encoding.UTF8.GetBytes(passphrase.Normalize(NormalizationForm.FormKC));
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                normalized, salt, iterations, HashAlgorithmName.SHA256, HashSize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(normalized);
        }
    }
}
