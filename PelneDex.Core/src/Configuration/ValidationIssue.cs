namespace PelneDex.Core.Configuration;

/// <summary>
/// A single reason a settings group failed validation.
/// </summary>
public readonly record struct ValidationIssue(
    string Field,
    ValidationIssueKind Kind,
    string Bound);
