namespace PelneDex.Core.Vision;

/// <summary>
/// Five facial landmarks in source-image pixels, in this order: left eye, right eye, nose tip, left mouth corner,
/// right mouth corner.
/// </summary>
public readonly record struct FaceLandmarks(
    FacePoint LeftEye,
    FacePoint RightEye,
    FacePoint Nose,
    FacePoint LeftMouthCorner,
    FacePoint RightMouthCorner)
{
    /// <summary>The number of landmarks.</summary>
    public const int PointCount = 5;

    /// <summary>Indexes the landmarks in their published order.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The index is outside <c>[0, PointCount)</c>.</exception>
    public FacePoint this[int index] => index switch
    {
        0 => LeftEye,
        1 => RightEye,
        2 => Nose,
        3 => LeftMouthCorner,
        4 => RightMouthCorner,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };
}
