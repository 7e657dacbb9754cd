namespace PelneDex.Core.Vision;

/// <summary>The result of recognition against a snapshot.</summary>
/// <remarks>
/// Richer than "authorized / unknown" deliberately. The reference design's
/// threshold alone had a 0.2 dead zone where it silently returned nothing,
/// which was indistinguishable from "nobody at the desk". That is unsurvivable
/// at a false-reject rate this small.
/// </remarks>
public enum RecognitionOutcome
{
    /// <summary>
    /// Distinguishes a camera fault and NoFace from Unknown, so absence is never confused with an
    /// unrecognized person.
    /// </summary>
    CameraUnavailable = 0,
    NoFace = 1,
    Unknown = 2,
    Uncertain = 3,
    SpoofSuspected = 4,
    /// <summary>
    /// MultipleFaces is reported separately, even when one of the faces is authorized.
    /// </summary>
    MultipleFaces = 5,
    Authorized = 6
}
