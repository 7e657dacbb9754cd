/*
 * Runs the shared `_alignedFace` buffer through each detection in turn. Alignment writes the crop,
 * then quality evaluation and embedding read it before the next detection overwrites it, which is
 * why the whole loop runs under the lock. Each detection yields exactly one `AnalyzedFace`, and
 * later stages fill in only what they reached. `AnalyzedFace` also derives rough yaw and pitch
 * from its five landmarks.
 */
using System.Threading;
using PelneDex.Core.Vision;
using PelneDex.Vision.Alignment;
using PelneDex.Vision.Detection;
using PelneDex.Vision.Liveness;
using PelneDex.Vision.Quality;
using PelneDex.Vision.Recognition;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using OpenCvSharp;

namespace PelneDex.Vision;

/// <summary>
/// `DetectionScore` serves twice: as the detector's cutoff and as an input to quality evaluation.
/// </summary>
public sealed record FaceAnalysisOptions(
    RecognitionThresholds Thresholds,
    FaceQualityThresholds QualityThresholds,
    int MaxFaces,
    bool EvaluateLiveness,
    bool GenerateEmbeddings);

/// <summary>
/// The per-frame chain — detect, align, quality-gate, score for liveness, embed — run over each
/// detection. Faces that fail alignment or quality are reported without liveness or embedding;
/// liveness is scored only when <see cref="FaceAnalysisOptions.EvaluateLiveness"/> is set, and no
/// embedding is generated for a face classified as a spoof.
/// <para>Owns the aligned-face <see cref="Mat"/> buffer; calls are serialized by an internal lock.</para>
/// </summary>
public sealed class FaceAnalysisPipeline(
    IFaceDetector detector,
    FaceAligner aligner,
    IFaceEmbedder embedder,
    ILivenessAnalyzer livenessAnalyzer,
    FaceQualityEvaluator qualityEvaluator,
    ILogger<FaceAnalysisPipeline> logger) : IDisposable
{
    /// <summary>
    /// Reused for every detection and every call, so nothing may keep a reference to it past the
    /// current loop iteration.
    /// </summary>
    private readonly Mat _alignedFace = new();
    private readonly Lock _gate = new();
    private bool _disposed;

    public IReadOnlyList<AnalyzedFace> Analyze(Mat bgrFrame, FaceAnalysisOptions options)
    {
        using var _ = _gate.EnterScope();
        // Checked inside the lock, so a concurrent `Dispose` cannot free the buffer or the models
        // mid-analysis.
        ObjectDisposedException.ThrowIf(_disposed, this);

        var detections = detector.Detect(
            bgrFrame,
            scoreThreshold: options.Thresholds.DetectionScore,
            nmsThreshold: options.Thresholds.NonMaximumSuppressionIoU,
            maxFaces: options.MaxFaces);
        if (detections.Count is 0) return [];

        var faces = new List<AnalyzedFace>(detections.Count);
        foreach (var detection in detections)
        {
            // On failure, the face is still reported, with default probabilities and no embedding,
            // so the output count matches the detections.
            if (!aligner.TryAlign(bgrFrame, detection.Landmarks, _alignedFace))
            {
                faces.Add(new AnalyzedFace(detection.Region, detection.Landmarks, detection.Score,
                    FaceQuality.Unusable(FaceQualityIssue.FaceCropUnusable),
                    LivenessAssessment.Unavailable, default, null));
                continue;
            }

            // Frame size is passed so the evaluator can judge the box relative to the whole image.
            var quality = qualityEvaluator.Evaluate(
                detection, _alignedFace, bgrFrame.Width, bgrFrame.Height,
                options.QualityThresholds, options.Thresholds.DetectionScore);
            if (!quality.IsUsable)
            {
                faces.Add(new AnalyzedFace(detection.Region, detection.Landmarks, detection.Score, quality,
                    LivenessAssessment.Unavailable, default, null));
                continue;
            }

            // With liveness off, probabilities stay default and the assessment stays
            // `Unavailable`, which still lets embedding proceed.
            var probabilities = default(LivenessProbabilities);
            var liveness = LivenessAssessment.Unavailable;
            if (options.EvaluateLiveness)
            {
                probabilities = livenessAnalyzer.Analyze(bgrFrame, detection.Region);
                liveness = new LivenessAssessment(
                    options.Thresholds.ClassifyLiveness(probabilities.Live),
                    probabilities.Live);
            }

            float[]? embedding = null;
            // Only a SpoofSuspected outcome blocks the embedding. Unavailable and every other outcome still
            // produce one.
            if (options.GenerateEmbeddings && liveness.Outcome is not LivenessOutcome.SpoofSuspected)
            {
                embedding = GenerateEmbedding();
            }
            faces.Add(new AnalyzedFace(detection.Region, detection.Landmarks, detection.Score, quality, liveness, probabilities, embedding));
        }
        return faces;
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        // Repeated calls are no-ops. The aligner and quality evaluator are not disposed here.
        if (_disposed) return;
        detector.Dispose();
        embedder.Dispose();
        livenessAnalyzer.Dispose();
        _alignedFace.Dispose();
        _disposed = true;
    }

    private float[]? GenerateEmbedding()
    {
        // Only `ArgumentException` (such as a crop of the wrong size) and `OnnxRuntimeException`
        // are turned into a null embedding. Any other exception escapes `Analyze` and loses the
        // faces gathered so far.
        try { return embedder.Embed(_alignedFace); }
        catch (Exception ex) when (ex is ArgumentException or OnnxRuntimeException)
        {
            logger.LogError(ex, "Embedding generation failed");
            return null;
        }
    }
}

public sealed record AnalyzedFace(
    FaceRegion Region,
    FaceLandmarks Landmarks,
    float DetectionScore,
    FaceQuality Quality,
    LivenessAssessment Liveness,
    LivenessProbabilities LivenessProbabilities,
    float[]? Embedding)
{
    /// <summary>Horizontal offset of the nose from the eye midpoint, normalized by the interocular distance — 0 is dead ahead.</summary>
    public double Yaw
    {
        get
        {
            var interocular = Interocular;
            // Guards against coincident eyes. Example: eyes at x=40 and x=80 on one row and nose
            // at x=66 give interocular 40 and midpoint 60, so yaw is 6/40 = 0.15. Positive means
            // the nose is toward the larger-x eye.
            if (interocular <= double.Epsilon) return 0;
            var eyeMidX = (Landmarks.LeftEye.X + Landmarks.RightEye.X) / 2.0;
            return (Landmarks.Nose.X - eyeMidX) / interocular;
        }
    }

    /// <summary>Normalized vertical nose placement between eyes and mouth.</summary>
    public double Pitch
    {
        get
        {
            var eyeMidY = (Landmarks.LeftEye.Y + Landmarks.RightEye.Y) / 2.0;
            var mouthMidY = (Landmarks.LeftMouthCorner.Y + Landmarks.RightMouthCorner.Y) / 2.0;
            var eyeMouth = mouthMidY - eyeMidY;
            // Example: eye midpoint y=50, mouth midpoint y=90 and nose y=70 give 20/40 = 0.5.
            // Values nearer 0 put the nose closer to the eyes. A zero eye–mouth gap returns 0
            // instead of dividing.
            return Math.Abs(eyeMouth) <= double.Epsilon ? 0 : (Landmarks.Nose.Y - eyeMidY) / eyeMouth;
        }
    }

    private double Interocular
    {
        get
        {
            var deltaX = Landmarks.RightEye.X - Landmarks.LeftEye.X;
            var deltaY = Landmarks.RightEye.Y - Landmarks.LeftEye.Y;
            // Uses the true Euclidean distance, so a tilted eye line is not undercounted as it
            // would be by the x difference alone.
            return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }
    }
}
