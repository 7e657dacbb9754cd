namespace PelneDex.Core.Configuration;

using System.Diagnostics.CodeAnalysis;
using PelneDex.Core.Security;
using PelneDex.Core.Vision;

/// <summary>App configuration record.</summary>
public sealed record AppConfiguration : IValidatable
{
    /// <summary>The current schema version of the configuration.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Schema version - must be >= 1.</summary>
    public required int SchemaVersion { get; init; }

    /// <summary>Camera device ID nullable - required if monitoring enabled.</summary>
    public string? CameraDeviceId { get; init; }

    /// <summary>Camera display name nullable.</summary>
    public string? CameraDisplayName { get; init; }

    /// <summary>Whether monitoring is enabled - bool.</summary>
    public required bool MonitoringEnabled { get; init; }

    /// <summary>Whether to start with Windows - bool.</summary>
    public required bool StartWithWindows { get; init; }

    /// <summary>Whether gesture grace is enabled - bool.</summary>
    public bool GestureGraceEnabled { get; init; } = true;

    /// <summary>Maximum gesture grace minutes - int [1,120].</summary>
    public int GestureMaxGraceMinutes { get; init; } = 15;

    /// <summary>Whether status notch is enabled - bool.</summary>
    public bool StatusNotchEnabled { get; init; } = true;

    /// <summary>Security profile - SecurityProfile enum.</summary>
    public required SecurityProfile Profile { get; init; }

    /// <summary>Security policy - SecurityPolicy record.</summary>
    public required SecurityPolicy Policy { get; init; }

    /// <summary>Recognition thresholds - RecognitionThresholds record.</summary>
    public required RecognitionThresholds Thresholds { get; init; }

    /// <summary>Face quality thresholds - FaceQualityThresholds record.</summary>
    public required FaceQualityThresholds QualityThresholds { get; init; }

    /// <summary>Processing settings - ProcessingSettings record.</summary>
    public required ProcessingSettings Processing { get; init; }

    /// <summary>Logging settings - LoggingSettings record.</summary>
    public required LoggingSettings Logging { get; init; }

    /// <summary>
    /// Default configuration with safe defaults.
    /// SchemaVersion 1, null camera, disabled monitoring, false startup, Balanced profile.
    /// </summary>
    public static AppConfiguration Default => new()
    {
        SchemaVersion = CurrentSchemaVersion,
        CameraDeviceId = null,
        CameraDisplayName = null,
        MonitoringEnabled = false,
        StartWithWindows = false,
        GestureGraceEnabled = true,
        GestureMaxGraceMinutes = 15,
        StatusNotchEnabled = true,
        Profile = SecurityProfile.Balanced,
        Policy = SecurityPolicy.Balanced,
        Thresholds = RecognitionThresholds.Default,
        QualityThresholds = FaceQualityThresholds.Default,
        Processing = ProcessingSettings.Default,
        Logging = LoggingSettings.Default
    };

    /// <summary>
    /// Validates the entire configuration for accuracy.
    /// Schema version must be supported, camera set when monitoring, nested settings valid.
    /// </summary>
    public IReadOnlyList<ValidationIssue> Validate()
    {
        var issues = new List<ValidationIssue>();

        // Schema version validation.
        if (SchemaVersion < CurrentSchemaVersion)
        {
            // Any version below the current one, including zero or a negative value, is reported
            // with the minimum accepted version.
            issues.Add(new ValidationIssue(nameof(SchemaVersion), ValidationIssueKind.BelowMinimum, CurrentSchemaVersion.ToString()));
        }
        else if (SchemaVersion > CurrentSchemaVersion)
        {
            // A version newer than this build understands is rejected rather than read, and the
            // issue carries the highest supported version.
            issues.Add(new ValidationIssue(nameof(SchemaVersion), ValidationIssueKind.AboveMaximum, CurrentSchemaVersion.ToString()));
        }

        // Camera required if monitoring enabled.
        if (MonitoringEnabled && string.IsNullOrWhiteSpace(CameraDeviceId))
        {
            // A whitespace-only id counts as missing. The issue names MonitoringEnabled as the
            // setting that makes the camera required.
            issues.Add(new ValidationIssue(nameof(CameraDeviceId), ValidationIssueKind.Missing, "MonitoringEnabled"));
        }

        // GestureMaxGraceMinutes range [1,120].
        if (GestureMaxGraceMinutes < 1)
        {
            // The bounds are inclusive, so 1 and 120 are both accepted, and the default of 15 lies
            // inside them.
            issues.Add(new ValidationIssue(nameof(GestureMaxGraceMinutes), ValidationIssueKind.BelowMinimum, "1"));
        }
        else if (GestureMaxGraceMinutes > 120)
        {
            issues.Add(new ValidationIssue(nameof(GestureMaxGraceMinutes), ValidationIssueKind.AboveMaximum, "120"));
        }

        // Policy validation via SecurityPolicy's IValidatable so bad values fail at config validation time.
        issues.AddRange(this.Policy.Validate());
        // Nested results are appended without stopping early, so one call reports every problem
        // across all sections.
        issues.AddRange(this.Thresholds.Validate());
        issues.AddRange(this.QualityThresholds.Validate());
        issues.AddRange(this.Processing.Validate());
        issues.AddRange(this.Logging.Validate());

        // An empty list means the whole configuration is valid.
        return issues;
    }

    /// <summary>
    /// Safe fallback if validation fails: resets invalid nested settings to defaults.
    /// </summary>
    public AppConfiguration WithSafeFallback()
    {
        // Records are immutable, so each `with` makes a new copy and the caller's instance is left
        // as it was. Each nested section is checked and replaced on its own, so one bad section
        // does not reset the valid ones.
        var config = this;

        if (this.Policy.Validate().Count > 0)
        {
            // The policy falls back to the preset for the configured Profile rather than to
            // Balanced, so a bad policy keeps the strictness the user chose.
            config = config with { Policy = SecurityPolicy.ForProfile(this.Profile) };
        }

        if (this.Thresholds.Validate().Count > 0)
        {
            config = config with { Thresholds = RecognitionThresholds.Default };
        }

        if (this.QualityThresholds.Validate().Count > 0)
        {
            config = config with { QualityThresholds = FaceQualityThresholds.Default };
        }

        if (this.Processing.Validate().Count > 0)
        {
            config = config with { Processing = ProcessingSettings.Default };
        }

        if (this.Logging.Validate().Count > 0)
        {
            config = config with { Logging = LoggingSettings.Default };
        }

        // Only the nested sections are repaired here. Schema version, a missing camera with
        // monitoring on, and an out-of-range grace minutes value pass through unchanged and still
        // show up when the result is validated again.
        return config;
    }
}
