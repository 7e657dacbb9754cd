using PelneDex.Core.Security;

namespace PelneDex.App.Services;

/// <summary>Distinct visual states of the protection indicator.</summary>
public enum ProtectionStatusKind
{
    /// <summary>Monitoring off, nothing missing.</summary>
    Inactive,

    /// <summary>Monitoring on and trusted.</summary>
    Active,

    /// <summary>Monitoring starting.</summary>
    Starting,

    /// <summary>Setup required (no Owner/camera).</summary>
    SetupRequired,

    /// <summary>Degraded by a health issue.</summary>
    Degraded,

    /// <summary>Grace period.</summary>
    Grace,

    /// <summary>Unknown person — locking.</summary>
    UnknownPerson,

    /// <summary>Verifying identity or challenge pending.</summary>
    Verifying,

    /// <summary>Spoof suspected.</summary>
    SpoofSuspected,

    /// <summary>Locking the session.</summary>
    Locking,

    /// <summary>Locked by LockScope.</summary>
    Locked,

    /// <summary>Suspended.</summary>
    Suspended,

    /// <summary>Camera unavailable; waiting.</summary>
    WaitingForCamera,

    /// <summary>Recovering from an error.</summary>
    Error
}

/// <summary>Text and styling for the protection indicator.</summary>
public readonly record struct ProtectionStatus(
    ProtectionStatusKind Kind,
    string TextKey,
    string AccentKey);

/// <summary>
/// A single, explicit priority order for the protection indicator — health
/// faults outrank monitoring-state facts so the UI never advertises a model
/// integrity failure as "Protection active".
/// </summary>
public static class ProtectionStatusEvaluator
{
    /// <summary>Evaluates the indicator from the current monitoring state.</summary>
    public static ProtectionStatus Evaluate(SecurityState state, HealthIssue issues, bool monitoringRunning)
    {
        // Integrity failure is checked first so it outranks missing setup; an unusable model is
        // never shown as a setup prompt.
        if (issues.HasFlag(HealthIssue.ModelIntegrityFailed))
            return new ProtectionStatus(ProtectionStatusKind.Degraded, "Protection.Degraded", "DangerBrush");
        // Missing Owner or camera comes before corruption checks, so setup is asked for even if
        // templates are also degraded.
        if (issues.HasFlag(HealthIssue.NoOwnerEnrolled) || issues.HasFlag(HealthIssue.NoCameraSelected))
            return new ProtectionStatus(ProtectionStatusKind.SetupRequired, "Protection.SetupRequired", "WarnBrush");
        // Health faults are all evaluated before the running flag, so a stopped but damaged
        // installation shows Degraded rather than Inactive.
        if (issues.HasFlag(HealthIssue.ConfigurationCorrupted) || issues.HasFlag(HealthIssue.TemplatesDegraded))
            return new ProtectionStatus(ProtectionStatusKind.Degraded, "Protection.Degraded", "DangerBrush");

        // The security state is ignored when monitoring is stopped; a leftover state from a
        // previous run cannot colour the indicator.
        if (!monitoringRunning)
            return new ProtectionStatus(ProtectionStatusKind.Inactive, "Protection.Inactive", "TertiaryForegroundBrush");

        // States not listed here, including any added later, fall back to Inactive rather than
        // Active.
        return state switch
        {
            SecurityState.Protected =>
                new ProtectionStatus(ProtectionStatusKind.Active, "Protection.Active", "OkBrush"),
            SecurityState.StartingMonitoring =>
                new ProtectionStatus(ProtectionStatusKind.Starting, "Protection.Starting", "WarnBrush"),
            SecurityState.PresenceGracePeriod =>
                new ProtectionStatus(ProtectionStatusKind.Grace, "Protection.Grace", "WarnBrush"),
            SecurityState.RecognitionUncertain or SecurityState.RecoveringAfterUnlock =>
                new ProtectionStatus(ProtectionStatusKind.Verifying, "Protection.Verifying", "WarnBrush"),
            SecurityState.UnknownPersonDetected =>
                new ProtectionStatus(ProtectionStatusKind.UnknownPerson, "Protection.UnknownPerson", "DangerBrush"),
            SecurityState.SpoofSuspected =>
                new ProtectionStatus(ProtectionStatusKind.SpoofSuspected, "Protection.SpoofSuspected", "DangerBrush"),
            SecurityState.CameraUnavailable =>
                new ProtectionStatus(ProtectionStatusKind.WaitingForCamera, "Protection.WaitingForCamera", "WarnBrush"),
            SecurityState.LockRequested =>
                new ProtectionStatus(ProtectionStatusKind.Locking, "Protection.Locking", "DangerBrush"),
            SecurityState.WorkstationLocked =>
                new ProtectionStatus(ProtectionStatusKind.Locked, "Protection.Locked", "TertiaryForegroundBrush"),
            SecurityState.Suspended =>
                new ProtectionStatus(ProtectionStatusKind.Suspended, "Protection.Suspended", "TertiaryForegroundBrush"),
            SecurityState.Error =>
                new ProtectionStatus(ProtectionStatusKind.Error, "Protection.Error", "DangerBrush"),
            _ => new ProtectionStatus(ProtectionStatusKind.Inactive, "Protection.Inactive", "TertiaryForegroundBrush"),
        };
    }

    /// <summary>Decides what the main primary action does from the current health and monitoring state.</summary>
    public static PrimaryActionKind EvaluatePrimaryAction(HealthIssue issues, bool monitoringRunning)
    {
        // The order mirrors the indicator: integrity first, then Owner, then camera, so with both
        // missing the action is AddOwner.
        if (issues.HasFlag(HealthIssue.ModelIntegrityFailed)) return PrimaryActionKind.Unavailable;
        if (issues.HasFlag(HealthIssue.NoOwnerEnrolled)) return PrimaryActionKind.AddOwner;
        if (issues.HasFlag(HealthIssue.NoCameraSelected)) return PrimaryActionKind.SelectCamera;
        // Any remaining flag blocks starting; only an empty issue set allows Start or Stop.
        if (issues != HealthIssue.None) return PrimaryActionKind.CompleteSetup;
        if (!monitoringRunning) return PrimaryActionKind.StartProtection;
        return PrimaryActionKind.StopProtection;
    }
}
