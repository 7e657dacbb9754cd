namespace PelneDex.Core.Storage;

/// <summary>
/// Protects sensitive payloads at rest so an embedding is not readable as
/// plaintext on disk. Implemented with AES-GCM under a master key that an
/// IKeyProtector keeps; other platforms can register an equivalent.
/// </summary>
/// <remarks>
/// Abstracted so the storage layer stays portable rather than coupling to
/// any one operating system's primitive.
/// </remarks>
public interface IPayloadProtector
{
    /// <summary>
    /// Returns a new array; the plaintext span is not retained.
    /// </summary>
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    /// <summary>
    /// Input must be bytes produced by Protect from a compatible implementation.
    /// </summary>
    byte[] Unprotect(ReadOnlySpan<byte> protectedPayload);
}
