namespace PelneDex.Core.Vision;

/// <summary>
/// How usable a detected face is for identification.
/// </summary>
public readonly record struct FaceQuality(double Score, FaceQualityIssue Issues)
{
    /// <summary>True when no issue was raised.</summary>
    public bool IsUsable => Issues == FaceQualityIssue.None;

    /// <summary>Builds a quality that is unusable because of <paramref name="issues"/>, with a zero score.</summary>
    public static FaceQuality Unusable(FaceQualityIssue issues) => new(0d, issues);
}
