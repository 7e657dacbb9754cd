namespace PelneDex.Core.Events;

using PelneDex.Core.Configuration;

/// <summary>
/// Represents a single security event with timestamp, type, and severity.
/// </summary>
public sealed record SecurityEvent(
    long Id,
    DateTimeOffset Timestamp,
    SecurityEventType Type,
    SecurityEventSeverity Severity,
    string? Context = null);
