namespace PelneDex.Core.Events;

/// <summary>
/// Operational weight of a security event.
/// </summary>
public enum SecurityEventSeverity
{
    /// <summary>Routine and expected.</summary>
    Information = 0,

    /// <summary>Unusual but probably benign.</summary>
    Warning = 1,

    /// <summary>Intrusion indicators or a broken core component.</summary>
    Critical = 2
}
