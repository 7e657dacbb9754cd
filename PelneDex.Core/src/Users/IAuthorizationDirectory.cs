namespace PelneDex.Core.Users;

/// <summary>
/// Read view of the roster that the security decision engine consults.
/// </summary>
/// <remarks>
/// Narrower than <c>IAuthorizedUserRepository</c> on purpose: the engine
/// must not gain a path toward the storage layer just to learn
/// whether a qualifying result names an enabled, currently valid identity.
/// </remarks>
public interface IAuthorizationDirectory
{
    /// <summary>
    /// True when <paramref name="userId"/> names an identity that is enabled and
    /// inside its validity window at <paramref name="moment"/>.
    /// </summary>
    bool IsAuthorized(Guid userId, DateTimeOffset moment);
}
