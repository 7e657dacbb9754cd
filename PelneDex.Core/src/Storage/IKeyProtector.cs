namespace PelneDex.Core.Storage;

/// <summary>
/// Symmetric protection of a small secret (a key or a verifier) under an
/// OS-bound key, so the raw material never rests on disk in plaintext.
/// </summary>
/// <remarks>
/// Distinct from <see cref="IPayloadProtector"/> because the trust boundary
/// is different: this one's whole purpose is to make a key safe to persist,
/// and its key is bound to the machine rather than a password. Keeping it a
/// separate interface avoids forcing an OS dependency onto every payload
/// write, and avoids the storage layer deciding which kind of protection
/// a caller wanted.
/// </remarks>
public interface IKeyProtector
{
    /// <summary>
    /// Output is opaque and bound to this machine's key; it is only readable through Unprotect on
    /// the same machine.
    /// </summary>
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    /// <summary>
    /// Takes exactly the bytes returned by Protect.
    /// </summary>
    byte[] Unprotect(ReadOnlySpan<byte> protectedPayload);
}
