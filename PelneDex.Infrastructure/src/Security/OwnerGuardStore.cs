/*
 * Reads and writes owner-guard state as one file made of a format byte followed by the protected
 * JSON payload. Load turns a corrupt, altered or unreadable file into fail-closed settings marked
 * Tampered, while a missing file yields default settings marked Missing. Settings pass through
 * Sanitized in both directions, and one lock serializes the loads and saves made through the same
 * instance.
 */
namespace PelneDex.Infrastructure.Security;

using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using PelneDex.Core.Storage;
using PelneDex.Infrastructure.Storage;
using Microsoft.Extensions.Logging;

public sealed class OwnerGuardStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };
    private const byte FormatVersion = 1;
    private readonly ApplicationPaths _paths;
    private readonly IPayloadProtector _protector;
    private readonly ILogger<OwnerGuardStore> _logger;
    private readonly Lock _gate = new();

    public OwnerGuardStore(ApplicationPaths paths, IPayloadProtector protector, ILogger<OwnerGuardStore> logger)
    {
        _paths = paths;
        _protector = protector;
        _logger = logger;
    }

    public OwnerGuardLoadResult Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_paths.OwnerGuardPath))
            {
                return new OwnerGuardLoadResult(OwnerGuardData.Missing, OwnerGuardLoadStatus.Missing);
            }
            try
            {
                var content = File.ReadAllBytes(_paths.OwnerGuardPath);
                // At least two bytes are needed, the format byte and some payload; any other
                // leading byte is treated as tampering.
                if (content.Length < 2 || content[0] != FormatVersion)
                {
                    throw new InvalidDataException("OwnerGuardStore");
                }
                var decoded = JsonSerializer.Deserialize<OwnerGuardData>(
                    _protector.Unprotect(content.AsSpan(1)), SerializerOptions)
                    ?? throw new InvalidDataException("OwnerGuardStore");
                // A payload whose Settings is null is rejected the same way as a bad file.
                if (decoded.Settings is null) { throw new InvalidDataException("OwnerGuardStore"); }
                return new OwnerGuardLoadResult(decoded with { Settings = decoded.Settings.Sanitized() }, OwnerGuardLoadStatus.Loaded);
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                or InvalidDataException or JsonException or IOException)
            {
                // The caught types cover failed decryption, bad format, bad JSON and I/O errors;
                // other exceptions still propagate to the caller.
                _logger.LogError(ex, "Owner guard state could not be read; assuming tampering and failing closed");
                return new OwnerGuardLoadResult(OwnerGuardData.FailClosed, OwnerGuardLoadStatus.Tampered);
            }
        }
    }

    public void Save(OwnerGuardData data)
    {
        lock (_gate)
        {
            var safe = data with { Settings = data.Settings.Sanitized() };
            var plain = JsonSerializer.SerializeToUtf8Bytes(safe, SerializerOptions);
            var protectedBytes = _protector.Protect(plain);
            // Layout: content[0] holds FormatVersion and the protected bytes start at index 1,
            // matching what Load checks.
            var content = new byte[protectedBytes.Length + 1];
            content[0] = FormatVersion;
            protectedBytes.CopyTo(content, 1);
            _paths.EnsureCreated();
            AtomicFile.Write(_paths.OwnerGuardPath, content);
        }
    }
}
