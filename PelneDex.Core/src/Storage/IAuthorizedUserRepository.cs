using PelneDex.Core.Users;

namespace PelneDex.Core.Storage;

/// <summary>
/// Access to the enrolled user roster.
/// </summary>
/// <remarks>
/// This is the seam that finally closes the decoupling the reference project
/// never achieved: it shipped an interface-based data layer and then called
/// concrete singletons everywhere.
/// </remarks>
public interface IAuthorizedUserRepository
{
    IReadOnlyList<AuthorizedUser> GetAll();
    AuthorizedUser? Find(Guid id);

    /// <summary>Replaces the record with the same identifier, or adds a new one.</summary>
    /// <exception cref="InvalidOperationException">Removing or disabling the last enabled Owner.</exception>
    void Upsert(AuthorizedUser user);

    /// <exception cref="InvalidOperationException">Removing the last enabled Owner.</exception>
    void Remove(Guid id);

    /// <summary>
    /// Enabled or total Owner count. Lets presentation refuse to offer removing the
    /// last Owner before any I/O, while the repository remains the invariant's
    /// final authority.
    /// </summary>
    int CountOwners(bool enabledOnly);
}
