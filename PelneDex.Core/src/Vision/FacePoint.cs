namespace PelneDex.Core.Vision;

/// <summary>
/// A landmark position in source-image pixels.
/// </summary>
public readonly record struct FacePoint(float X, float Y);
