/*
 * Manages the set of authorized users: listing them, enabling or disabling, removing, renaming and
 * setting a validity window, plus reporting users whose window has lapsed. Each change looks the
 * user up, validates, then upserts a copy stamped with the current UTC time from the injected
 * TimeProvider. After every successful write, Invalidate refreshes both the authorization
 * directory and the enrolled template cache so later reads see the change. Security events carry
 * only the role or an operation label, never the user's name. Owner-protection rules stop the last
 * owner from being disabled or removed.
 */
using PelneDex.Core.Events;
using PelneDex.Core.Storage;
using PelneDex.Core.Users;
using PelneDex.Infrastructure.Persistence;

namespace PelneDex.App.Services;

public sealed class UserManagementService : IUserManagementService
{
    private const int MaximumDisplayNameLength = 64;

    private readonly IAuthorizedUserRepository _users;
    private readonly IBiometricTemplateStore _templates;
    private readonly CachedAuthorizationDirectory _directory;
    private readonly EnrolledTemplateCache _cache;
    private readonly ISecurityEventSink _events;
    private readonly TimeProvider _timeProvider;

    public UserManagementService(IAuthorizedUserRepository users, IBiometricTemplateStore templates,
        CachedAuthorizationDirectory directory, EnrolledTemplateCache cache,
        ISecurityEventSink events, TimeProvider timeProvider)
    {
        _users = users;
        _templates = templates;
        _directory = directory;
        _cache = cache;
        _events = events;
        _timeProvider = timeProvider;
    }

    public IReadOnlyList<AuthorizedUser> GetUsers() => _users.GetAll();

    public bool HasEnabledOwner() => _users.CountOwners(enabledOnly: true) > 0;

    public UserOperationResult TrySetEnabled(Guid userId, bool enabled)
    {
        var user = _users.Find(userId);
        if (user is null) { return UserOperationResult.UserNotFound; }
        // Disabling an owner is refused when at most one enabled owner remains, so with two
        // enabled owners the count is 2 and the change proceeds, while with one it returns
        // LastOwnerProtected.
        if (!enabled && user.Role == UserRole.Owner)
        {
            if (_users.CountOwners(enabledOnly: true) <= 1)
            {
                return UserOperationResult.LastOwnerProtected;
            }
        }
        _users.Upsert(user with { Enabled = enabled, UpdatedAt = _timeProvider.GetUtcNow() });
        Invalidate();
        _events.Publish(enabled ? SecurityEventType.UserEnabled : SecurityEventType.UserDisabled,
            SecurityEventSeverity.Information, user.Role.ToString());
        return UserOperationResult.Succeeded;
    }

    public UserOperationResult TryRemove(Guid userId)
    {
        var user = _users.Find(userId);
        if (user is null) { return UserOperationResult.UserNotFound; }
        // Removal counts owners whether enabled or not, so a disabled second owner still allows
        // removing this one.
        if (user.Role == UserRole.Owner && _users.CountOwners(enabledOnly: false) <= 1)
        {
            return UserOperationResult.LastOwnerProtected;
        }
        _users.Remove(userId);
        // The stored template is deleted only after the user record is gone; a blank or whitespace
        // reference means nothing was enrolled and is skipped.
        if (!string.IsNullOrWhiteSpace(user.BiometricTemplateReference))
        {
            _templates.Delete(user.BiometricTemplateReference);
        }
        Invalidate();
        _events.Publish(SecurityEventType.UserRevoked, SecurityEventSeverity.Information,
            user.Role.ToString());
        return UserOperationResult.Succeeded;
    }

    public UserOperationResult TryRename(Guid userId, string displayName)
    {
        // Length is checked before trimming, so a name of 60 characters plus 5 surrounding spaces
        // is rejected even though it would store as 60.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Length > MaximumDisplayNameLength)
        {
            return UserOperationResult.InvalidDisplayName;
        }
        var user = _users.Find(userId);
        if (user is null) { return UserOperationResult.UserNotFound; }
        _users.Upsert(user with { DisplayName = displayName.Trim(), UpdatedAt = _timeProvider.GetUtcNow() });
        Invalidate();
        return UserOperationResult.Succeeded;
    }

    public UserOperationResult TrySetValidity(Guid userId, DateTimeOffset? validFrom, DateTimeOffset? validUntil)
    {
        // The range is only checked when both bounds are present; equal bounds, such as both
        // 10:00, count as empty and are rejected, while a single open bound is accepted.
        if (validFrom is { } from && validUntil is { } until && until <= from)
        {
            return UserOperationResult.InvalidValidityRange;
        }
        var user = _users.Find(userId);
        if (user is null) { return UserOperationResult.UserNotFound; }
        _users.Upsert(user with { ValidFrom = validFrom, ValidUntil = validUntil, UpdatedAt = _timeProvider.GetUtcNow() });
        Invalidate();
        _events.Publish(SecurityEventType.UserValidityChanged, SecurityEventSeverity.Information, "TrySetValidity");
        return UserOperationResult.Succeeded;
    }

    /// <summary>
    /// Asks the refreshed directory which users expired as of now, raises one warning per user, and
    /// returns the same list to the caller.
    /// </summary>
    public IReadOnlyList<AuthorizedUser> PublishExpirations()
    {
        var now = _timeProvider.GetUtcNow();
        var expired = _directory.ExpiredSince(now);
        foreach (var user in expired)
        {
            _events.Publish(SecurityEventType.TemporaryUserExpired, SecurityEventSeverity.Warning, user.Role.ToString());
        }
        return expired;
    }

    /// <summary>
    /// The interface's void members discard the result codes, so callers through the interface
    /// cannot tell a refusal from success.
    /// </summary>
    void IUserManagementService.SetEnabled(Guid userId, bool enabled) => TrySetEnabled(userId, enabled);
    void IUserManagementService.Remove(Guid userId) => TryRemove(userId);
    void IUserManagementService.Rename(Guid userId, string displayName) => TryRename(userId, displayName);
    void IUserManagementService.SetValidity(Guid userId, DateTimeOffset? validFrom, DateTimeOffset? validUntil)
        => TrySetValidity(userId, validFrom, validUntil);

    /// <summary>
    /// Directory first, then cache; every successful mutation calls this so stale authorization
    /// data is not served.
    /// </summary>
    private void Invalidate()
    {
        _directory.Refresh();
        _cache.Refresh();
    }
}
