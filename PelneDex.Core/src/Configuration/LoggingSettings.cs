/*
 * Holds the retention period and the two diagnostics switches, offers defaults that keep both
 * optional captures off, and checks that retention stays between 1 and 3650 days.
 */
namespace PelneDex.Core.Configuration;

/// <summary>
/// Controls retention and which optional local diagnostics are collected.
/// </summary>
public sealed record LoggingSettings : IValidatable
{
    public required int EventRetentionDays { get; init; }

    public required bool DiagnosticsEnabled { get; init; }

    public required bool EventSnapshotsEnabled { get; init; }

    public static LoggingSettings Default =>
        new()
        {
            EventRetentionDays = 90,
            DiagnosticsEnabled = false,
            EventSnapshotsEnabled = false
        };

    public IReadOnlyList<ValidationIssue> Validate()
    {
        var issues = new List<ValidationIssue>();

        // The two bounds exclude each other, so at most one issue is returned; for example 0 days
        // yields BelowMinimum with bound "1", and 4000 yields AboveMaximum with "3650".
        if (EventRetentionDays < 1)
        {
            issues.Add(new ValidationIssue(nameof(EventRetentionDays),
                ValidationIssueKind.BelowMinimum, "1"));
        }
        else if (EventRetentionDays > 3650)
        {
            issues.Add(new ValidationIssue(nameof(EventRetentionDays),
                ValidationIssueKind.AboveMaximum, "3650"));
        }

        return issues;
    }
}
