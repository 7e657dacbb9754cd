using PelneDex.Core.Vision;

namespace PelneDex.Core.Biometrics;

/// <summary>
/// Decides whether one face embedding corresponds to an enrolled person.
///
/// The decision is made per person from that person's whole template, and takes
/// the best score rather than the mean: multi-pose enrollment means a legitimate
/// user only needs to match one of their recorded poses closely, and averaging
/// would punish exactly the pose that happens to be in front of the camera.
/// </summary>
public static class BiometricMatcher
{
    /// <summary>
    /// Margin over the runner-up used when only one person is enrolled, where the
    /// ordinary ambiguity rule has no second candidate to measure against.
    /// </summary>
    public const double SingleCandidateMargin = 1.0;

    public static IdentityMatch Match(
        ReadOnlySpan<float> probe,
        IReadOnlyList<EnrolledTemplate> templates,
        RecognitionThresholds thresholds)
    {
        // An empty probe or an empty enrollment gives no candidate with score 0 instead of an
        // exception.
        if (probe.Length == 0 || templates.Count == 0)
        {
            return IdentityMatch.NoCandidate(0.0);
        }

        Guid? best = null;
        var bestScore = double.NegativeInfinity;
        var runnerUp = double.NegativeInfinity;

        foreach (var template in templates)
        {
            var score = template.Template.BestSimilarity(probe);
            // Because the comparison is strict, a score equal to the leader becomes the runner-up,
            // so the margin is 0. The first of the tied leaders keeps the match.
            if (score > bestScore)
            {
                runnerUp = bestScore;
                bestScore = score;
                best = template.UserId;
            }
            else if (score > runnerUp)
            {
                runnerUp = score;
            }
        }

        if (best is not { } matchedUser)
        {
            return IdentityMatch.NoCandidate(0.0);
        }

        // With only one template the runner-up stays at negative infinity, so the fixed margin of
        // 1.0 is used. Otherwise, for example, a best of 0.8 and a runner-up of 0.6 give a margin
        // of 0.2.
        var margin = double.IsNegativeInfinity(runnerUp)
            ? SingleCandidateMargin
            : bestScore - runnerUp;
        var confidence = thresholds.Classify(bestScore, margin);

        // An Unknown result still reports its score and margin but carries no user id.
        return confidence != IdentityConfidence.Unknown
            ? new IdentityMatch(matchedUser, bestScore, margin, confidence)
            : new IdentityMatch(null, bestScore, margin, IdentityConfidence.Unknown);
    }
}
