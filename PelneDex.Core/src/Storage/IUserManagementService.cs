using PelneDex.Core.Users;

namespace PelneDex.Core.Storage;

/// <summary>
/// Management operations on enrolled availability and validity without changing
/// an identity's biometric materials.
/// </summary>
public interface IUserManagementService
{
    /// <summary>Returns the complete authorized-user roster with positive or negative availability state.</summary>
    IReadOnlyList<AuthorizedUser> GetUsers();

    /// <summary>
    /// Enables or disables an authorized identity. A negative availability state
    /// remains distinct from temporal validity and from authentication mode.
    /// </summary>
    void SetEnabled(Guid userId, bool enabled);

    /// <summary>Permanently removes an identity from the authorized roster and forgets associated biometric material.</summary>
    void Remove(Guid userId);

    /// <summary>
    /// Changes the presentation name without changing immutable internal identity,
    /// role, authentication mode, validity, enrollment provenance, or quality.
    /// </summary>
    void Rename(Guid userId, string displayName);

    /// <summary>
    /// Changes temporal validity without disabling or duplicating the identity.
    /// </summary>
    void SetValidity(Guid userId, DateTimeOffset? validFrom, DateTimeOffset? validUntil);
}
