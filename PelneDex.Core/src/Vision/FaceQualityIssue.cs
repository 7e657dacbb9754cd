namespace PelneDex.Core.Vision;

/// <summary>Why a detection was rejected as evidence of a person.</summary>
/// <remarks>
/// Flags rather than a single value because the usual reason is more than one
/// thing at once ,  a blurred, dark capture also has low confidence and a
/// slightly unusual angle. The engine escalates slowly on these and never
/// treats them as proof of absence.
/// </remarks>
[Flags]
public enum FaceQualityIssue
{
    /// <summary>
    /// Zero means no issue; a detection can carry several flags combined with bitwise OR.
    /// </summary>
    None = 0,

    /// <summary>
    /// Each flag takes its own bit, so a new issue needs the next unused shift and the total stays
    /// within an int.
    /// </summary>
    TooSmall = 1 << 0,
    Blurred = 1 << 1,
    ExtremeAngle = 1 << 2,
    Occluded = 1 << 3,
    PoorExposure = 1 << 4,
    PartiallyOutsideFrame = 1 << 5,
    LowDetectionConfidence = 1 << 6,
    FaceCropUnusable = 1 << 7
}
