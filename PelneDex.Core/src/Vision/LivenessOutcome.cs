namespace PelneDex.Core.Vision;

/// <summary>Whether the captured face looked like a live person rather than an image of one.</summary>
public enum LivenessOutcome
{
    /// <summary>Liveness was disabled for this capture.</summary>
    Unavailable = 0,

    /// <summary>
    /// Uncertain and Unavailable are not SpoofSuspected; only the explicit spoof value signals a
    /// presentation attack.
    /// </summary>
    Uncertain = 1,

    /// <summary>The face showed characteristics consistent with a printed image or a screen.</summary>
    SpoofSuspected = 2,

    Live = 3
}
