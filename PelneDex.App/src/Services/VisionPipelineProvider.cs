/*
 * Holds one shared face analysis pipeline behind a lock, built from a model catalog that is
 * verified once at construction. A failed verification is logged and leaves the provider
 * unavailable, making the Pipeline getter throw instead of building anything. The pipeline is
 * created on first successful access, reused afterwards, and released by Dispose.
 */
using PelneDex.Vision;
using PelneDex.Vision.Alignment;
using PelneDex.Vision.Detection;
using PelneDex.Vision.Liveness;
using PelneDex.Vision.Models;
using PelneDex.Vision.Quality;
using PelneDex.Vision.Recognition;
using Microsoft.Extensions.Logging;

namespace PelneDex.App.Services;

public sealed class VisionPipelineProvider : IDisposable
{
    private readonly ModelCatalog _catalog;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<VisionPipelineProvider> _logger;
    private readonly Lock _gate = new();
    private FaceAnalysisPipeline? _pipeline;
    private bool _disposed;

    public VisionPipelineProvider(ModelCatalog catalog, ILoggerFactory loggerFactory)
    {
        _catalog = catalog;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<VisionPipelineProvider>();
        // Verification runs only here, so Integrity and IsAvailable never change for the
        // provider's lifetime.
        Integrity = _catalog.LoadAndVerify();
        if (Integrity.Status != ModelIntegrityStatus.Verified)
        {
            _logger.LogError("Model integrity check failed with {Status} for {Files}",
                Integrity.Status, string.Join(", ", Integrity.AffectedFiles));
        }
    }

    public ModelIntegrityReport Integrity { get; }
    public bool IsAvailable => Integrity.Status == ModelIntegrityStatus.Verified;

    public FaceAnalysisPipeline Pipeline
    {
        get
        {
            // The same lock guards Dispose, so a pipeline cannot be created while or after the
            // provider is being disposed, and concurrent first reads build only one instance.
            using var scope = _gate.EnterScope();
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!IsAvailable)
            {
                throw new InvalidOperationException("VisionPipelineProvider");
            }
            // Built lazily on the first call and cached in _pipeline for every later call.
            return _pipeline ??= new FaceAnalysisPipeline(
                new YuNetFaceDetector(_catalog), new FaceAligner(),
                new SFaceEmbedder(_catalog, 2), new MiniFasNetLivenessAnalyzer(_catalog, 1),
                new FaceQualityEvaluator(), _loggerFactory.CreateLogger<FaceAnalysisPipeline>());
        }
    }

    public void Dispose()
    {
        using var scope = _gate.EnterScope();
        if (_disposed) { return; }
        // Clearing the field and setting _disposed makes a second Dispose return early without
        // disposing twice.
        _pipeline?.Dispose();
        _pipeline = null;
        _disposed = true;
    }
}
