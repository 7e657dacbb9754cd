using PelneDex.Core.Configuration;

namespace PelneDex.Core.Vision;

/// <summary>Every numeric threshold the recognition pipeline applies, in one place so
/// that a wrong entry is visible in code review instead of three services away.</summary>
public sealed record RecognitionThresholds : IValidatable
{
    /// <summary>Cosine similarity at or above which a face is authorized. Meaningful
    /// only with the recognizer it was fitted to; see the security model.</summary>
    public required double AuthorizedSimilarity { get; init; }

    /// <summary>Similarity at or above which a face is uncertain rather than unknown.</summary>
    public required double UncertaintyFloor { get; init; }

    /// <summary>Least required lead of the best candidate over the runner-up.</summary>
    public required double MinimumCandidateMargin { get; init; }

    /// <summary>Live probability required before authorization may proceed.</summary>
    public required double LiveConfidence { get; init; }

    /// <summary>Live probability at or below which a face is treated as a spoof.</summary>
    public required double SpoofConfidence { get; init; }

    /// <summary>Detector confidence a candidate box must reach.</summary>
    public required float DetectionScore { get; init; }

    /// <summary>Overlap above which one of two duplicate detections is suppressed.</summary>
    public required float NonMaximumSuppressionIoU { get; init; }

    /// <summary>
    /// Starting values that pass Validate: the floor of 0.28 sits below 0.4 and the spoof bound of
    /// 0.4 sits below the live bound of 0.7.
    /// </summary>
    public static RecognitionThresholds Default => new()
    {
        AuthorizedSimilarity = 0.4,
        UncertaintyFloor = 0.28,
        MinimumCandidateMargin = 0.05,
        LiveConfidence = 0.7,
        SpoofConfidence = 0.4,
        DetectionScore = 0.55f,
        NonMaximumSuppressionIoU = 0.4f
    };

    public IdentityConfidence Classify(double similarity, double margin)
    {
        // Both conditions must hold, so a similarity of 0.45 with a margin of 0.03 is not
        // authorized and falls to Uncertain because 0.45 is at least the floor.
        if (similarity >= AuthorizedSimilarity && margin >= MinimumCandidateMargin)
        {
            return IdentityConfidence.Authorized;
        }

        // Reached also when the score is high but the lead is too small, so a close tie between
        // two people never authorizes.
        return similarity >= UncertaintyFloor
            ? IdentityConfidence.Uncertain
            : IdentityConfidence.Unknown;
    }

    public LivenessOutcome ClassifyLiveness(double liveProbability)
    {
        // Checked first, so an inverted configuration in which the spoof bound is at least the
        // live bound still returns Live for a high probability; Validate reports that ordering as
        // inconsistent.
        if (liveProbability >= LiveConfidence)
        {
            return LivenessOutcome.Live;
        }

        // The band strictly between the two bounds is Uncertain, which per LivenessAssessment does
        // not allow authorization.
        return liveProbability <= SpoofConfidence
            ? LivenessOutcome.SpoofSuspected
            : LivenessOutcome.Uncertain;
    }

    /// <summary>
    /// Returns every issue found rather than stopping at the first, and an empty list means the
    /// values are consistent.
    /// </summary>
    public IReadOnlyList<ValidationIssue> Validate()
    {
        var issues = new List<ValidationIssue>();

        AddRange(issues, nameof(AuthorizedSimilarity), AuthorizedSimilarity, 0.1, 0.95);
        AddRange(issues, nameof(UncertaintyFloor), UncertaintyFloor, 0.05, 0.9);
        AddRange(issues, nameof(MinimumCandidateMargin), MinimumCandidateMargin, 0.0, 0.5);
        AddRange(issues, nameof(LiveConfidence), LiveConfidence, 0.3, 0.99);
        AddRange(issues, nameof(SpoofConfidence), SpoofConfidence, 0.01, 0.9);
        AddRange(issues, nameof(DetectionScore), DetectionScore, 0.2, 0.99);
        AddRange(issues, nameof(NonMaximumSuppressionIoU), NonMaximumSuppressionIoU, 0.1, 0.9);

        // With the floor at or above the authorized score there would be no Uncertain band.
        if (UncertaintyFloor >= AuthorizedSimilarity)
        {
            issues.Add(new ValidationIssue(
                nameof(UncertaintyFloor), ValidationIssueKind.Inconsistent, nameof(AuthorizedSimilarity)));
        }

        if (SpoofConfidence >= LiveConfidence)
        {
            issues.Add(new ValidationIssue(
                nameof(SpoofConfidence), ValidationIssueKind.Inconsistent, nameof(LiveConfidence)));
        }

        return issues;
    }

    /// <summary>
    /// Values at the bounds pass; the bound is formatted with up to three decimals for the message.
    /// </summary>
    private static void AddRange(
        List<ValidationIssue> issues, string field, double value, double minimum, double maximum)
    {
        if (value < minimum)
        {
            issues.Add(new ValidationIssue(field, ValidationIssueKind.BelowMinimum, minimum.ToString("0.###")));
        }
        else if (value > maximum)
        {
            issues.Add(new ValidationIssue(field, ValidationIssueKind.AboveMaximum, maximum.ToString("0.###")));
        }
    }
}
