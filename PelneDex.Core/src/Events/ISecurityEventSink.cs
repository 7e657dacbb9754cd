namespace PelneDex.Core.Events;

/// <summary>
/// The write side of security event logging.
/// </summary>
/// <remarks>
/// Split from the persistence interface so that producers depend here rather
/// than on Data. The monitoring loop can then record an event without
/// compiling against SQLite, and the audit store can be swapped for a test
/// recorder in one place. This removes a Services to Data edge that the
/// original system carried.
/// </remarks>
public interface ISecurityEventSink
{
    /// <summary>
    /// Context is optional free text; callers may omit it for events that need no detail. This is
    /// the only method producers depend on.
    /// </summary>
    void Publish(SecurityEventType type, SecurityEventSeverity severity, string? context = null);
}
