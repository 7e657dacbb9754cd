using PelneDex.Core.Vision;
using OpenCvSharp;

namespace PelneDex.Vision.Liveness;

/// <summary>
/// Produces calibrated real-versus-spoof probabilities for a detected face region.
/// </summary>
public interface ILivenessAnalyzer : IDisposable
{
    /// <summary>
    /// Analyzes <paramref name="region"/> inside <paramref name="bgrImage"/>.
    /// </summary>
    /// <param name="bgrImage">A BGR frame containing the subject.</param>
    /// <param name="region">The detector-provided face bounds.</param>
    LivenessProbabilities Analyze(Mat bgrImage, FaceRegion region);
}
