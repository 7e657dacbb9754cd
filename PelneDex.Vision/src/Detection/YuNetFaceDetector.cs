using PelneDex.Core.Vision;
using PelneDex.Vision.Models;
using OpenCvSharp;

namespace PelneDex.Vision.Detection;

/// <summary>
/// Wraps OpenCV's YuNet detector backed by PelneDex's local Detector model.
/// </summary>
public sealed class YuNetFaceDetector : IFaceDetector
{
    /// <summary>
    /// The manifest identifier of the detector model.
    /// </summary>
    public const string ModelId = "face-detector";

    private readonly string _modelPath;
    private readonly Lock _gate = new();
    private FaceDetectorYN? _detector;
    private Size _configuredSize;
    private float _configuredScoreThreshold;
    private float _configuredNmsThreshold;
    private int _configuredTopK;
    private bool _disposed;

    /// <summary>
    /// Creates a detector backed by the model catalog.
    /// </summary>
    public YuNetFaceDetector(ModelCatalog catalog)
    {
        _modelPath = catalog.ResolvePath(ModelId);
    }

    /// <inheritdoc />
    public IReadOnlyList<FaceDetectionResult> Detect(Mat bgrImage, float scoreThreshold, float nmsThreshold, int maxFaces)
    {
        using (_gate.EnterScope())
        {
            // Checked inside the lock so a concurrent Dispose cannot free the detector between
            // this check and its use.
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (bgrImage.Empty())
            {
                return Array.Empty<FaceDetectionResult>();
            }

            // The native detector is fixed to one input size, score threshold, NMS threshold and
            // top-K, so a change in frame size or any setting rebuilds it here.
            EnsureDetector(bgrImage.Size(), scoreThreshold, nmsThreshold, maxFaces);

            using var output = new Mat();
            _detector!.Detect(bgrImage, output);

            // The output Mat may come back empty when nothing is found, so its Rows value is not
            // read in that case.
            var rows = output.Empty() ? 0 : output.Rows;

            if (rows == 0)
            {
                return Array.Empty<FaceDetectionResult>();
            }

            var results = new List<FaceDetectionResult>(rows);
            // Stop once maxFaces candidates have been collected.
            for (var row = 0; row < rows && results.Count < maxFaces; row++)
            {
                // Column 14 holds the score. Rows below the caller's threshold are skipped, so
                // results always honour scoreThreshold.
                var confidence = output.At<float>(row, 14);

                if (confidence < scoreThreshold)
                {
                    continue;
                }

                // YuNet row layout: [x, y, w, h, rX1, rY1, lX1, lY1, nX, nY, rMx, rMy, lMx, lMy, score]
                // where the ten floats after the box are the five facial landmarks in the order
                // Right Eye, Left Eye, Nose, Right Mouth Corner, Left Mouth Corner.
                var region = new FaceRegion(
                    output.At<float>(row, 0),
                    output.At<float>(row, 1),
                    output.At<float>(row, 2),
                    output.At<float>(row, 3));

                var landmarks = new FaceLandmarks(
                    new FacePoint(output.At<float>(row, 4), output.At<float>(row, 5)),
                    new FacePoint(output.At<float>(row, 6), output.At<float>(row, 7)),
                    new FacePoint(output.At<float>(row, 8), output.At<float>(row, 9)),
                    new FacePoint(output.At<float>(row, 10), output.At<float>(row, 11)),
                    new FacePoint(output.At<float>(row, 12), output.At<float>(row, 13)));

                results.Add(new FaceDetectionResult(region, landmarks, confidence));
            }

            return results;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _detector?.Dispose();
            // Cleared so the instance no longer holds the disposed native detector.
            _detector = null;
            _disposed = true;
        }
    }

    private void EnsureDetector(Size imageSize, float scoreThreshold, float nmsThreshold, int maxFaces)
    {
        // The detector is created for a fixed input size and fixed score/nms/topK settings,
        // so it is recreated whenever any of them changes. The lock in Detect serializes
        // access, so the detector is never recreated while it is in use.
        if (_detector is not null
            && _configuredSize == imageSize
            && Math.Abs(_configuredScoreThreshold - scoreThreshold) <= float.Epsilon
            && Math.Abs(_configuredNmsThreshold - nmsThreshold) <= float.Epsilon
            && _configuredTopK == maxFaces)
        {
            return;
        }

        _detector?.Dispose();
        // OpenCV needs a top-K of at least 1, so maxFaces 0 becomes 1 here. The cache still
        // records 0, which keeps repeat calls from rebuilding, and the Detect loop then returns no
        // rows.
        _detector = FaceDetectorYN.Create(
            _modelPath,
            string.Empty,
            imageSize,
            scoreThreshold,
            nmsThreshold,
            Math.Max(maxFaces, 1));
        _configuredSize = imageSize;
        _configuredScoreThreshold = scoreThreshold;
        _configuredNmsThreshold = nmsThreshold;
        // Stores the raw maxFaces rather than the clamped value, so the cache comparison above
        // matches what callers pass.
        _configuredTopK = maxFaces;
    }
}
