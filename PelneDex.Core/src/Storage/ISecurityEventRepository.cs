using PelneDex.Core.Events;

namespace PelneDex.Core.Storage;

/// <summary>
/// Append-mostly access to the security audit history.
/// </summary>
/// <remarks>
/// The original project had a working audit log of state transitions and left
/// it unused, while separately losing the events it actually wanted to keep
/// because queueing to an unread queue is not logging. This is that log with
/// the producers attached: every transition, every lock, every enrollment.
/// </remarks>
public interface ISecurityEventRepository
{
    /// <summary>Records an event and returns its assigned identifier.</summary>
    /// <returns>The stored event's identifier, valid to account for query ordering and retention.</returns>
    long Append(DateTimeOffset timestamp, SecurityEventType type, SecurityEventSeverity severity,
        string? context);

    /// <summary>Returns events matching the filter, most recent first.</summary>
    IReadOnlyList<SecurityEvent> Query(SecurityEventQuery query);

    /// <summary>Deletes events strictly older than the threshold and returns how many were removed. Used by retention to control local database growth.</summary>
    int DeleteOlderThan(DateTimeOffset threshold);

    /// <summary>Removes every stored security event. Does not affect enrollment or configuration.</summary>
    int DeleteAll();
}
