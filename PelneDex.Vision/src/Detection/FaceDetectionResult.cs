using PelneDex.Core.Vision;

namespace PelneDex.Vision.Detection;

/// <summary>
/// Carries one detected face candidate together with detector confidence.
/// </summary>
/// <param name="Region">The bounding region of the detected face.</param>
/// <param name="Landmarks">The five canonical facial landmarks.</param>
/// <param name="Score">The detector confidence in the inclusive range 0.0 to 1.0.</param>
public sealed record FaceDetectionResult(FaceRegion Region, FaceLandmarks Landmarks, float Score);
