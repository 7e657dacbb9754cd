namespace PelneDex.Core.Vision;

/// <summary>What an anti-spoofing classifier said about one face.</summary>
public readonly record struct LivenessAssessment(LivenessOutcome Outcome, double Confidence)
{
    /// <summary>No anti-spoofing model is deployed. This is the only value an
    /// unsupported environment may return, and it never authorizes.</summary>
    public static LivenessAssessment Unavailable => new(LivenessOutcome.Unavailable, 0.0);

    /// <summary>Only a positively identified live face, never merely an uncertain one.</summary>
    public bool AllowsAuthorization => Outcome is LivenessOutcome.Live;
}
