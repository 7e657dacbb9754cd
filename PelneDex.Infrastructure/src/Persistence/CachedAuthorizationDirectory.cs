/*
 * Keeps an in-memory, Id-keyed copy of the authorized users from the repository and answers
 * lookups from it; Refresh reloads the whole set and swaps it in as one reference, so a reader
 * sees either the old set or the new one, never a mix.
 */
namespace PelneDex.Infrastructure.Persistence;

using PelneDex.Core.Storage;
using PelneDex.Core.Users;

public sealed class CachedAuthorizationDirectory : IAuthorizationDirectory
{
    private readonly IAuthorizedUserRepository _repository;
    private volatile IReadOnlyDictionary<Guid, AuthorizedUser> _snapshot =
        new Dictionary<Guid, AuthorizedUser>();

    public CachedAuthorizationDirectory(IAuthorizedUserRepository repository)
    {
        _repository = repository;
        // The first load happens here, before any handler can subscribe, so this first Changed
        // raise reaches nobody.
        Refresh();
    }

    public event EventHandler? Changed;

    public IReadOnlyCollection<AuthorizedUser> Users => _snapshot.Values.ToArray();

    public void Refresh()
    {
        var users = _repository.GetAll();
        // ToDictionary throws on a duplicate Id, which leaves the previous snapshot in place and
        // skips Changed.
        _snapshot = users.ToDictionary(user => user.Id);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool IsAuthorized(Guid userId, DateTimeOffset moment)
    {
        return _snapshot.TryGetValue(userId, out var user) && user.IsActiveAt(moment);
    }

    public AuthorizedUser? Find(Guid userId)
    {
        return _snapshot.TryGetValue(userId, out var user) ? user : null;
    }

    public IReadOnlyList<AuthorizedUser> ActiveUsers(DateTimeOffset moment)
    {
        var result = new List<AuthorizedUser>();
        result.AddRange(_snapshot.Values.Where(user => user.IsActiveAt(moment)));
        return result.AsReadOnly();
    }

    public IReadOnlyList<AuthorizedUser> ExpiredSince(DateTimeOffset moment)
    {
        var result = new List<AuthorizedUser>();
        result.AddRange(_snapshot.Values.Where(user => user.Enabled && user.IsExpiredAt(moment)));
        return result.AsReadOnly();
    }
}
