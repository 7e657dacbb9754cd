namespace PelneDex.Core.Security.OwnerGuard;

/// <summary>Which challenges a protected action requires.</summary>
public enum OwnerVerificationMode
{
    /// <summary>Camera first, passphrase as the fallback.</summary>
    FaceAndPassphrase = 0,

    /// <summary>Face only; a failed or unavailable camera cannot be sat through.</summary>
    FaceOnly = 1,

    /// <summary>Passphrase only; quicker at a desk with poor light.</summary>
    PassphraseOnly = 2
}
