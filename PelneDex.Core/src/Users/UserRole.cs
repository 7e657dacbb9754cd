namespace PelneDex.Core.Users;

/// <summary>
/// The privilege granted to a recognized identity.
/// </summary>
/// <remarks>
/// The reference project granted a recognized person nothing more specific
/// than "authorized". Roles exist here so that privilege is explicit,
/// whether or not the current release exercises every role.
///
/// Ranking is deliberate and strict: <see cref="Owner"/> outranks
/// <see cref="TrustedUser"/> outranks <see cref="TemporaryUser"/>.
/// </remarks>
public enum UserRole
{
    /// <summary>Full authority over configuration, enrollment, and other users.</summary>
    Owner = 0,

    /// <summary>Confirmed presence extends the idle tolerance window.</summary>
    TrustedUser = 1,

    /// <summary>Confirmed presence extends the timeout once, and only once; the extension is cleared on acceptance or absence.</summary>
    TemporaryUser = 2
}
