using System.Security.Cryptography;
using PelneDex.Core.Storage;

namespace PelneDex.Windows.Security;

/// <summary>
/// Protects small secrets with DPAPI under the current Windows user's key, so only this user on
/// this machine can unprotect them.
/// </summary>
public sealed class DpapiKeyProtector : IKeyProtector
{
    public byte[] Protect(ReadOnlySpan<byte> plaintext)
        => ProtectedData.Protect(plaintext, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(ReadOnlySpan<byte> protectedPayload)
        => ProtectedData.Unprotect(protectedPayload, DataProtectionScope.CurrentUser);
}
