namespace PelneDex.Core.Vision;

/// <summary>
/// One detected and analysed face: where it was found, the detection score, the quality it scored, the liveness
/// assessment and the verdict the matcher reached.
/// </summary>
public sealed record DetectedFace(
    FaceRegion Region,
    float DetectionScore,
    FaceQuality Quality,
    LivenessAssessment Liveness,
    IdentityMatch? Match);
