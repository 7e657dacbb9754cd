namespace PelneDex.Core.Vision;

/// <summary>The verdict of comparing one captured face against the authorized set.</summary>
public sealed record IdentityMatch(
    Guid? UserId,
    double Similarity,
    double Margin,
    IdentityConfidence Confidence)
{
    /// <summary>A person this system has never authorized. The similarity is the best
    /// score seen, kept so the log records how close a stranger came.</summary>
    public static IdentityMatch NoCandidate(double similarity) =>
        new(null, similarity, 0.0, IdentityConfidence.Unknown);
}
