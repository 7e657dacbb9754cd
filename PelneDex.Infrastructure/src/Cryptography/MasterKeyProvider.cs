/*
 * Keeps one random 32-byte key per storage root, in a file holding a format byte followed by the
 * key as wrapped by the injected IKeyProtector. The first call generates, wraps and writes the
 * key, and later calls read, check, unwrap and length-check it. The lock makes the
 * exists-then-create choice a single step for callers sharing this instance.
 */
using System.Security.Cryptography;
using System.Threading;
using PelneDex.Core.Storage;
using PelneDex.Infrastructure.Storage;

namespace PelneDex.Infrastructure.Cryptography;

/// <summary>Creates and unwraps the per-device protected master key blob.</summary>
public sealed class MasterKeyProvider
{
    private const byte FormatVersion = 1;
    private const int KeySizeBytes = 32;
    private readonly ApplicationPaths _paths;
    private readonly IKeyProtector _keyProtector;
    private readonly Lock _gate = new();

    /// <summary>Initializes a provider for the device-protected storage root.</summary>
    public MasterKeyProvider(ApplicationPaths paths, IKeyProtector keyProtector)
    {
        _paths = paths;
        _keyProtector = keyProtector;
    }

    /// <summary>Returns the device key, creating it only when the keyring is absent.</summary>
    public byte[] GetOrCreate()
    {
        lock (_gate)
        {
            return File.Exists(_paths.MasterKeyPath) ? Read() : Create();
        }
    }

    private byte[] Read()
    {
        var envelope = File.ReadAllBytes(_paths.MasterKeyPath);
        // At least one protected byte must follow the version byte; a shorter file or a different
        // version fails before Unprotect runs.
        if (envelope.Length < 2 || envelope[0] != FormatVersion)
        {
            throw new CryptographicException("MasterKeyProvider");
        }

        var key = _keyProtector.Unprotect(envelope.AsSpan(1));
        if (key.Length != KeySizeBytes)
        {
            // The unwrapped bytes are wiped before throwing, so a wrong-length key does not remain
            // in the returned array's memory.
            CryptographicOperations.ZeroMemory(key);
            throw new CryptographicException("MasterKeyProvider");
        }

        return key;
    }

    private byte[] Create()
    {
        var key = RandomNumberGenerator.GetBytes(KeySizeBytes);
        var protectedKey = _keyProtector.Protect(key);
        var envelope = new byte[protectedKey.Length + 1];
        envelope[0] = FormatVersion;
        protectedKey.CopyTo(envelope, 1);

        _paths.EnsureCreated();
        // The plain key is returned only after the envelope is written, so a failed write throws
        // without handing out a key.
        AtomicFile.Write(_paths.MasterKeyPath, envelope);
        return key;
    }
}
