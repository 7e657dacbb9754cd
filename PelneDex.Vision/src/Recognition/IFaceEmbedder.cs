using OpenCvSharp;

namespace PelneDex.Vision.Recognition;

/// <summary>
/// Converts an aligned face crop into a fixed-length embedding.
/// </summary>
public interface IFaceEmbedder : IDisposable
{
    /// <summary>
    /// The number of floating-point components in produced embeddings.
    /// </summary>
    int Dimensions { get; }

    /// <summary>
    /// The spatial size, in pixels, the model expects for an aligned face input.
    /// </summary>
    int RequiredInputSize { get; }

    /// <summary>
    /// Produces an L2-normalized embedding for <paramref name="alignedBgrFace"/>.
    /// </summary>
    /// <param name="alignedBgrFace">
    /// A square BGR crop with side length equal to <see cref="RequiredInputSize"/>.
    /// </param>
    /// <returns>An unit-norm vector of length <see cref="Dimensions"/>.</returns>
    /// <exception cref="ArgumentException">Thrown when the crop has the wrong size or type.</exception>
    float[] Embed(Mat alignedBgrFace);
}
