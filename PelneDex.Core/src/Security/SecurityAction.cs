namespace PelneDex.Core.Security;

/// <summary>The single side effect a decision can request.</summary>
/// <remarks>
/// Deliberately one action rather than a list. A decision either changes
/// what is displayed or asks the platform to lock the workstation, and those
/// two change shapes never arrive together: logging carries the display
/// change on <see cref="SecurityDecision.StateChanged"/>, and this flag is the second
/// independent outcome. Keeping it scalar means a caller can never receive a
/// combination this codebase has no meaning for.
/// </remarks>
public enum SecurityAction
{
    /// <summary>
    /// None is zero, so a default decision never requests a lock.
    /// </summary>
    None = 0,
    RequestWorkstationLock = 1
}
