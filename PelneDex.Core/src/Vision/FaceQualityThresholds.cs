using PelneDex.Core.Configuration;

namespace PelneDex.Core.Vision;

/// <summary>
/// When a detected face is too small, too blurred, too dark or too washed out, turned away from the camera, or
/// too close to the frame's edge for its embedding to be worth comparing.
/// </summary>
public sealed record FaceQualityThresholds : IValidatable
{
    /// <summary>Below this face width in pixels the face is rejected as too small.</summary>
    public required int MinimumFaceWidthPixels { get; init; }

    /// <summary>Below this sharpness the face image is rejected as too blurred.</summary>
    public required double MinimumSharpness { get; init; }

    /// <summary>Below this mean luminance the face image is rejected as too dark.</summary>
    public required double MinimumMeanLuminance { get; init; }

    /// <summary>Above this mean luminance the face image is rejected as washed out.</summary>
    public required double MaximumMeanLuminance { get; init; }

    /// <summary>The largest eye-roll ratio still accepted as a frontal face.</summary>
    public required double MaximumEyeRollRatio { get; init; }

    /// <summary>The largest nose offset ratio still accepted as a frontal face.</summary>
    public required double MaximumNoseOffsetRatio { get; init; }

    /// <summary>The margin, as a fraction of the frame, within which a face counts as cut off.</summary>
    public required double FrameMarginRatio { get; init; }

    /// <summary>The default thresholds.</summary>
    public static FaceQualityThresholds Default => new()
    {
        MinimumFaceWidthPixels = 72,
        MinimumSharpness = 45d,
        MinimumMeanLuminance = 35d,
        MaximumMeanLuminance = 225d,
        MaximumEyeRollRatio = 0.38d,
        MaximumNoseOffsetRatio = 0.30d,
        FrameMarginRatio = 0.01d
    };

    /// <inheritdoc />
    public IReadOnlyList<ValidationIssue> Validate()
    {
        // Every failing rule is collected rather than stopping at the first, so an empty list
        // means the settings are valid.
        List<ValidationIssue> issues = new();

        // The else-if means at most one issue per property. The accepted range is 32 to 512
        // inclusive.
        if (MinimumFaceWidthPixels < 32)
        {
            issues.Add(new ValidationIssue(
                nameof(MinimumFaceWidthPixels),
                ValidationIssueKind.BelowMinimum,
                "32"));
        }
        else if (MinimumFaceWidthPixels > 512)
        {
            issues.Add(new ValidationIssue(
                nameof(MinimumFaceWidthPixels),
                ValidationIssueKind.AboveMaximum,
                "512"));
        }

        // There is no upper bound, and zero passes.
        if (MinimumSharpness < 0d)
        {
            issues.Add(new ValidationIssue(
                nameof(MinimumSharpness),
                ValidationIssueKind.BelowMinimum,
                "0"));
        }

        // Equal bounds also fail, since no luminance could then be both at least the minimum and
        // at most the maximum. Only the minimum is reported, naming the maximum as the field it
        // conflicts with.
        if (MinimumMeanLuminance >= MaximumMeanLuminance)
        {
            issues.Add(new ValidationIssue(
                nameof(MinimumMeanLuminance),
                ValidationIssueKind.Inconsistent,
                nameof(MaximumMeanLuminance)));
        }

        // The accepted range is above 0 and up to 1 inclusive, so a ratio of exactly 1 passes.
        if (MaximumEyeRollRatio is <= 0d or > 1d)
        {
            issues.Add(new ValidationIssue(
                nameof(MaximumEyeRollRatio),
                MaximumEyeRollRatio <= 0d ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                MaximumEyeRollRatio <= 0d ? "0" : "1"));
        }

        // This follows the same inclusive upper bound and exclusive zero as the eye-roll ratio.
        if (MaximumNoseOffsetRatio is <= 0d or > 1d)
        {
            issues.Add(new ValidationIssue(
                nameof(MaximumNoseOffsetRatio),
                MaximumNoseOffsetRatio <= 0d ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                MaximumNoseOffsetRatio <= 0d ? "0" : "1"));
        }

        // Both ends are inclusive: 0 and 0.2 pass, and the default of 0.01 lies inside.
        if (FrameMarginRatio is < 0d or > 0.2d)
        {
            issues.Add(new ValidationIssue(
                nameof(FrameMarginRatio),
                FrameMarginRatio < 0d ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                FrameMarginRatio < 0d ? "0" : "0.2"));
        }

        return issues;
    }
}
