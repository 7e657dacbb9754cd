namespace PelneDex.App.Services;

/// <summary>
/// Aggregates readiness preconditions. Startup is fail-closed: protection never
/// begins while any blocking issue is present.
/// </summary>
public sealed class ApplicationHealth
{
    private readonly Lock _gate = new();
    private HealthIssue _issues;

    /// <summary>Current set of blocking issues.</summary>
    public HealthIssue Issues => _issues;

    public bool CanProtect => _issues == HealthIssue.None;

    public event EventHandler<HealthIssue>? Changed;

    public void Set(HealthIssue issue, bool present)
    {
        HealthIssue snapshot;
        using (_gate.EnterScope())
        {
            // Clearing masks the flag out, e.g. issues 0b0110 with issue 0b0010 gives 0b0100.
            var updated = present ? (_issues | issue) : (_issues & ~issue);
            // No event is raised when the set is unchanged, so repeated refreshes do not notify
            // listeners.
            if (updated == _issues)
            {
                return;
            }

            _issues = updated;
            snapshot = updated;
        }

        // Listeners run outside the lock with the snapshot, so a handler that calls Set cannot
        // deadlock.
        Changed?.Invoke(this, snapshot);
    }

    /// <summary>Localisation keys describing the active issues.</summary>
    public IReadOnlyList<string> DescribeKeys()
    {
        var keys = new List<string>();
        if (_issues.HasFlag(HealthIssue.ModelIntegrityFailed))
        {
            keys.Add("Health.ModelIntegrityFailed");
        }

        if (_issues.HasFlag(HealthIssue.ConfigurationCorrupted))
        {
            keys.Add("Health.ConfigurationCorrupted");
        }

        if (_issues.HasFlag(HealthIssue.TemplatesDegraded))
        {
            keys.Add("Health.TemplatesDegraded");
        }

        if (_issues.HasFlag(HealthIssue.NoOwnerEnrolled))
        {
            keys.Add("Health.NoOwner");
        }

        if (_issues.HasFlag(HealthIssue.NoCameraSelected))
        {
            keys.Add("Health.NoCamera");
        }

        return keys;
    }
}
