/*
 * Carries the capture size, the downscaled analysis width, three inference rates and a
 * tracked-face cap for the detection pipeline, with a Default set that passes its own validation.
 * Validate runs every check in turn and gathers all failures into one list instead of stopping at
 * the first, so a caller sees each bad field at once; an empty list means every check passed.
 */
namespace PelneDex.Core.Configuration;

/// <summary>
/// Controls how much work the detection pipeline is allowed to spend: capture
/// size, analysis size and how frequently frames are analyzed.
/// </summary>
public sealed record ProcessingSettings : IValidatable
{
    public required int RequestedCaptureWidth { get; init; }

    public required int RequestedCaptureHeight { get; init; }

    /// <summary>
    /// Frames are scaled down to this width before inference.
    /// </summary>
    public required int ProcessingMaxWidth { get; init; }

    /// <summary>Inference rate when no face has needed attention for a while.</summary>
    public required double IdleInferenceRate { get; init; }

    /// <summary>Inference rate during ordinary recognition.</summary>
    public required double NormalInferenceRate { get; init; }

    /// <summary>Inference rate while a face is approaching a decision or being verified.</summary>
    public required double ElevatedInferenceRate { get; init; }

    public required bool AdaptiveRateEnabled { get; init; }

    /// <summary>
    /// Upper bound on the number of faces tracked at once.
    /// </summary>
    public required int MaxTrackedFaces { get; init; }

    /// <summary>
    /// Expression-bodied, so each read builds a new instance; the rates 2, 4 and 8 already satisfy
    /// the ordering check below.
    /// </summary>
    public static ProcessingSettings Default =>
        new()
        {
            RequestedCaptureWidth = 1280,
            RequestedCaptureHeight = 720,
            ProcessingMaxWidth = 640,
            IdleInferenceRate = 2.0,
            NormalInferenceRate = 4.0,
            ElevatedInferenceRate = 8.0,
            AdaptiveRateEnabled = true,
            MaxTrackedFaces = 8
        };

    public IReadOnlyList<ValidationIssue> Validate()
    {
        var issues = new List<ValidationIssue>();

        // Each range check reports which side was crossed and gives the bound as text; for example
        // a width of 200 gives BelowMinimum with "320", and 4000 gives AboveMaximum with "3840".
        if (RequestedCaptureWidth is < 320 or > 3840)
        {
            issues.Add(new ValidationIssue(nameof(RequestedCaptureWidth),
                RequestedCaptureWidth < 320 ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                RequestedCaptureWidth < 320 ? "320" : "3840"));
        }

        if (RequestedCaptureHeight is < 240 or > 2160)
        {
            issues.Add(new ValidationIssue(nameof(RequestedCaptureHeight),
                RequestedCaptureHeight < 240 ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                RequestedCaptureHeight < 240 ? "240" : "2160"));
        }

        if (ProcessingMaxWidth is < 320 or > 1920)
        {
            issues.Add(new ValidationIssue(nameof(ProcessingMaxWidth),
                ProcessingMaxWidth < 320 ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                ProcessingMaxWidth < 320 ? "320" : "1920"));
        }

        // The rate floors rise from 0.2 to 0.5 to 1.0 and the elevated ceiling is 60 rather than
        // 30, so each tier has its own allowed band.
        if (IdleInferenceRate is < 0.2 or > 30.0)
        {
            issues.Add(new ValidationIssue(nameof(IdleInferenceRate),
                IdleInferenceRate < 0.2 ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                IdleInferenceRate < 0.2 ? "0.2" : "30"));
        }

        if (NormalInferenceRate is < 0.5 or > 30.0)
        {
            issues.Add(new ValidationIssue(nameof(NormalInferenceRate),
                NormalInferenceRate < 0.5 ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                NormalInferenceRate < 0.5 ? "0.5" : "30"));
        }

        if (ElevatedInferenceRate is < 1.0 or > 60.0)
        {
            issues.Add(new ValidationIssue(nameof(ElevatedInferenceRate),
                ElevatedInferenceRate < 1.0 ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                ElevatedInferenceRate < 1.0 ? "1" : "60"));
        }

        // Rates must not decrease from idle to normal to elevated, and equal values pass. This
        // check is separate from the range checks, so idle 5 with normal 4 yields one Inconsistent
        // issue even though both are in range, and an out-of-range rate can add a second issue.
        if (IdleInferenceRate > NormalInferenceRate ||
            NormalInferenceRate > ElevatedInferenceRate)
        {
            // Whichever of the two comparisons failed, the issue is filed under
            // NormalInferenceRate with ElevatedInferenceRate as its bound.
            issues.Add(new ValidationIssue(nameof(NormalInferenceRate),
                ValidationIssueKind.Inconsistent, nameof(ElevatedInferenceRate)));
        }

        if (MaxTrackedFaces is < 1 or > 32)
        {
            issues.Add(new ValidationIssue(nameof(MaxTrackedFaces),
                MaxTrackedFaces < 1 ? ValidationIssueKind.BelowMinimum : ValidationIssueKind.AboveMaximum,
                MaxTrackedFaces < 1 ? "1" : "32"));
        }

        return issues;
    }
}
