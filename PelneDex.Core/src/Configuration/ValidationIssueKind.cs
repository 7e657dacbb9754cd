namespace PelneDex.Core.Configuration;

/// <summary>How a configuration value is wrong.</summary>
/// <remarks>
/// Carried alongside the message so the UI layer can choose how to present
/// the problem without parsing English text to do it.
/// </remarks>
public enum ValidationIssueKind
{
    /// <summary>
    /// Explicit values keep the kinds stable if members are reordered or added.
    /// </summary>
    BelowMinimum = 0,
    AboveMaximum = 1,
    Inconsistent = 2,
    Missing = 3
}
