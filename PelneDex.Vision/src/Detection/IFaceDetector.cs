using OpenCvSharp;

namespace PelneDex.Vision.Detection;

/// <summary>
/// Detects zero or more face candidates in a BGR frame.
/// </summary>
public interface IFaceDetector : IDisposable
{
    /// <summary>
    /// Detects faces in <paramref name="bgrImage"/> using the supplied runtime thresholds.
    /// </summary>
    /// <param name="bgrImage">A BGR pixel buffer with type <see cref="MatType.CV_8UC3"/>.</param>
    /// <param name="scoreThreshold">The minimum detector confidence required to keep a candidate.</param>
    /// <param name="nmsThreshold">The non-maximum suppression threshold applied by the detector.</param>
    /// <param name="maxFaces">The maximum number of faces the detector is permitted to return.</param>
    /// <returns>Zero or more detection candidates. The result is empty when no face passes filtering.</returns>
    IReadOnlyList<FaceDetectionResult> Detect(Mat bgrImage, float scoreThreshold, float nmsThreshold, int maxFaces);
}
