namespace PelneDex.Core.Platform;

/// <summary>
/// A single preview image frame with stride information.
/// Pixel data is BGR24 format (3 bytes per pixel, top-down row order).
/// </summary>
public sealed record PreviewFrame(
    /// <summary>BGR24 pixel data, top-down row order, packed with possible padding per row.</summary>
    byte[] Bgr,
    /// <summary>Width of the frame in pixels.</summary>
    int Width,
    /// <summary>Height of the frame in pixels.</summary>
    int Height,
    /// <summary>Stride (bytes per row) of the pixel data, may include padding bytes.</summary>
    int Stride);
