namespace PelneDex.Core.Vision;

/// <summary>
/// An axis-aligned rectangle in source-image pixels that a detector reported a face occupying.
/// </summary>
public readonly record struct FaceRegion(float X, float Y, float Width, float Height)
{
    /// <summary>The right edge in source-image pixels.</summary>
    public float Right => X + Width;

    /// <summary>The bottom edge in source-image pixels.</summary>
    public float Bottom => Y + Height;

    /// <summary>The area in source pixels.</summary>
    public float Area => Width * Height;

    /// <summary>The geometric centre.</summary>
    public FacePoint Center => new(X + (Width / 2f), Y + (Height / 2f));
}
