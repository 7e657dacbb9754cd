/*
 * Checks on a thread-pool thread that the one person in front of the configured camera is the live
 * Owner whose face matches the Owner's enrolled template. VerifyOwnerFaceAsync runs
 * VerifyOwnerFace, which holds a lock, checks prerequisites, leases the camera from monitoring and
 * opens it with retries. Scan then grabs frames until the time budget runs out. Each frame is
 * downscaled into a shared Mat, copied out as a preview, analyzed and classified by Evaluate, and
 * two consecutive verified frames end the check with success. Progress goes to the optional onTick
 * callback, and once the camera is leased every exit path closes it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using PelneDex.Core.Biometrics;
using PelneDex.Core.Configuration;
using PelneDex.Core.Platform;
using PelneDex.Core.Vision;
using PelneDex.Infrastructure.Persistence;
using PelneDex.Vision;
using PelneDex.Windows.Cameras;
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace PelneDex.App.Services;

/// <summary>Stage inside the owner verification window.</summary>
public sealed record OwnerFaceTick(
    OwnerFaceOutcome Status,
    PreviewFrame? Preview,
    int Confirmed,
    int Required);

/// <summary>
/// Final decision, together with the highest similarity seen across all analyzed frames; it is 0
/// when the method returns before any embedding was matched.
/// </summary>
public sealed record OwnerFaceResult(OwnerFaceOutcome Outcome, double Similarity);

/// <summary>
/// Real identity proof for sensitive actions: one frame must be a live face whose
/// embedding matches the Owner's enrolled template, confirmed across several
/// frames. Runs on a thread-pool thread; the caller marshals UI updates.
/// </summary>
public sealed class OwnerVerificationService
{
    /// <summary>Confirmations required before a decision is final.</summary>
    private const int RequiredConfirmations = 2;

    private static readonly TimeSpan LeaseTimeout = TimeSpan.FromSeconds(3);

    private readonly MonitoringService _monitoring;
    private readonly VisionPipelineProvider _vision;
    private readonly ICameraCapture _camera;
    private readonly EnrolledTemplateCache _templates;
    private readonly ConfigurationService _configuration;
    private readonly OwnerGuardService _guard;
    private readonly ILogger<OwnerVerificationService> _logger;
    /// <summary>
    /// Serializes whole verifications, because the camera and _processingFrame belong to the
    /// instance and a second concurrent scan would overwrite the same frame buffer.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Reused for every frame and overwritten by PrepareProcessingFrame; CapturePreview copies its
    /// bytes out so earlier previews do not change.
    /// </summary>
    private readonly Mat _processingFrame = new();

    public OwnerVerificationService(MonitoringService monitoring,
        VisionPipelineProvider vision, ICameraCapture camera,
        EnrolledTemplateCache templates, ConfigurationService configuration,
        OwnerGuardService guard, ILogger<OwnerVerificationService> logger)
    {
        _monitoring = monitoring;
        _vision = vision;
        _camera = camera;
        _templates = templates;
        _configuration = configuration;
        _guard = guard;
        _logger = logger;
    }

    /// <summary>True when a camera is configured.</summary>
    public bool CameraConfigured => !string.IsNullOrWhiteSpace(_configuration.Current.CameraDeviceId);

    /// <summary>
    /// Attempts to prove the active identity is the Owner, without changing
    /// lock, arm, or disarm state, and without notifications. <paramref name="onTick"/>
    /// reports progress for the verification window.
    /// </summary>
    public Task<OwnerFaceResult> VerifyOwnerFaceAsync(TimeSpan budget,
        Action<OwnerFaceTick>? onTick, CancellationToken cancellationToken)
        => Task.Run(() => VerifyOwnerFace(budget, onTick, cancellationToken), cancellationToken);

    private OwnerFaceResult VerifyOwnerFace(TimeSpan budget,
        Action<OwnerFaceTick>? onTick, CancellationToken cancellationToken)
    {
        // The lock is held through the entire scan, so a second caller blocks until the first
        // verification finishes.
        using var verificationGate = _gate.EnterScope();
        if (!_vision.IsAvailable) return new OwnerFaceResult(OwnerFaceOutcome.CameraUnavailable, 0);
        if (_guard.OwnerUserId is not { } ownerId) return new OwnerFaceResult(OwnerFaceOutcome.NoOwnerTemplate, 0);

        // Verify against the Owner's own account, never another enrolled user.
        var ownerTemplate = _templates.Templates.FirstOrDefault(t => t.UserId == ownerId);
        if (ownerTemplate is null) return new OwnerFaceResult(OwnerFaceOutcome.NoOwnerTemplate, 0);

        var configuration = _configuration.Current;
        if (string.IsNullOrWhiteSpace(configuration.CameraDeviceId))
            return new OwnerFaceResult(OwnerFaceOutcome.CameraUnavailable, 0);

        // The using declaration releases the lease at the end of the method, after the finally
        // block below has closed the camera.
        using var lease = _monitoring.LeaseCamera(LeaseTimeout);
        if (!OpenCameraWithRetry(configuration, cancellationToken))
        {
            // Close is called even when opening failed, so a partially opened device is not left
            // behind.
            _camera.Close();
            return new OwnerFaceResult(OwnerFaceOutcome.CameraUnavailable, 0);
        }
        try { return Scan(configuration, ownerId, ownerTemplate, budget, onTick, cancellationToken); }
        finally { _camera.Close(); }
    }

    private OwnerFaceResult Scan(AppConfiguration configuration, Guid ownerId,
        EnrolledTemplate ownerTemplate, TimeSpan budget, Action<OwnerFaceTick>? onTick,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var confirmed = 0;
        var best = 0.0;
        var outcome = OwnerFaceOutcome.NoFace;
        // A one-element candidate list means the matcher can only ever report the Owner, never
        // another enrolled user.
        IReadOnlyList<EnrolledTemplate> ownerOnly = [ownerTemplate];

        while (stopwatch.Elapsed < budget)
        {
            if (cancellationToken.IsCancellationRequested)
                return new OwnerFaceResult(OwnerFaceOutcome.Cancelled, best);

            // A failed grab reports CameraUnavailable, waits 120 ms (less if cancelled) and
            // retries. It leaves the confirmation count unchanged, and it becomes the final
            // outcome if the budget runs out next.
            if (!_camera.TryGrab(out var frame))
            {
                outcome = OwnerFaceOutcome.CameraUnavailable;
                onTick?.Invoke(new OwnerFaceTick(outcome, null, confirmed, RequiredConfirmations));
                cancellationToken.WaitHandle.WaitOne(120);
                continue;
            }

            PrepareProcessingFrame(frame, configuration.Processing.ProcessingMaxWidth);
            var preview = CapturePreview();
            var faces = _vision.Pipeline.Analyze(_processingFrame, new FaceAnalysisOptions(
                configuration.Thresholds, configuration.QualityThresholds,
                configuration.Processing.MaxTrackedFaces,
                EvaluateLiveness: true, GenerateEmbeddings: true));

            // best is updated through ref on every frame that reaches matching, including frames
            // that end as NotOwner.
            var frameOutcome = Evaluate(faces, ownerId, ownerOnly, configuration.Thresholds, ref best);
            if (frameOutcome == OwnerFaceOutcome.Verified)
            {
                confirmed++;
                if (confirmed >= RequiredConfirmations)
                {
                    onTick?.Invoke(new OwnerFaceTick(OwnerFaceOutcome.Verified, preview,
                        confirmed, RequiredConfirmations));
                    return new OwnerFaceResult(OwnerFaceOutcome.Verified, best);
                }
            }
            else
            {
                // Any non-verified frame resets the streak, so confirmations must be consecutive.
                // Verified, NoFace, Verified gives confirmed values of 1, 0, 1 and no success yet.
                confirmed = 0;
                outcome = frameOutcome;
            }

            // While a streak is in progress (confirmed is 1), the tick already shows Verified with
            // progress 1 of 2.
            onTick?.Invoke(new OwnerFaceTick(confirmed > 0 ? OwnerFaceOutcome.Verified : frameOutcome,
                preview, confirmed, RequiredConfirmations));
            // Returns early when cancellation is signalled, and the next loop check then returns
            // Cancelled.
            cancellationToken.WaitHandle.WaitOne(90);
        }

        // Reached only when time runs out. The result is the most recent failure reason, or NoFace
        // if no frame failed, for example when only a single verified frame was seen.
        return new OwnerFaceResult(outcome, best);
    }

    private OwnerFaceOutcome Evaluate(IReadOnlyList<AnalyzedFace> faces, Guid ownerId,
        IReadOnlyList<EnrolledTemplate> ownerOnly, RecognitionThresholds thresholds, ref double bestSimilarity)
    {
        // Exactly one face is required; a second person in view blocks verification.
        if (faces.Count == 0) return OwnerFaceOutcome.NoFace;
        if (faces.Count > 1) return OwnerFaceOutcome.MultipleFaces;

        var face = faces[0];
        if (!face.Quality.IsUsable) return OwnerFaceOutcome.LowQuality;
        // Quality is checked before liveness, and only SpoofSuspected maps to Spoof. Any other
        // non-Live liveness result, or a missing embedding, is reported as LowQuality.
        if (face.Liveness.Outcome == LivenessOutcome.SpoofSuspected) return OwnerFaceOutcome.Spoof;
        if (face.Liveness.Outcome != LivenessOutcome.Live) return OwnerFaceOutcome.LowQuality;
        if (face.Embedding is null) return OwnerFaceOutcome.LowQuality;

        var match = BiometricMatcher.Match(face.Embedding, ownerOnly, thresholds);
        if (match.Similarity > bestSimilarity) bestSimilarity = match.Similarity;
        // Requires both an Authorized confidence and a returned user id equal to the Owner's; any
        // lower confidence counts as NotOwner.
        return match is { Confidence: IdentityConfidence.Authorized, UserId: { } id } && id == ownerId
            ? OwnerFaceOutcome.Verified
            : OwnerFaceOutcome.NotOwner;
    }

    private bool OpenCameraWithRetry(AppConfiguration configuration, CancellationToken cancellationToken)
    {
        // Up to 12 attempts with a 250 ms wait after each failure, about 3 seconds of waiting in
        // total. PermissionDenied and Busy stop immediately because retrying would not help.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            if (cancellationToken.IsCancellationRequested) return false;
            var result = _camera.Open(configuration.CameraDeviceId,
                configuration.Processing.RequestedCaptureWidth,
                configuration.Processing.RequestedCaptureHeight);
            if (result == CameraOpenResult.Opened) return true;
            if (result is CameraOpenResult.PermissionDenied or CameraOpenResult.Busy)
            {
                _logger.LogWarning("Owner verification camera unavailable: {Result}", result);
                return false;
            }
            cancellationToken.WaitHandle.WaitOne(250);
        }
        return false;
    }

    private void PrepareProcessingFrame(Mat frame, int maximumWidth)
    {
        // Frames that already fit are copied unchanged.
        if (frame.Width <= maximumWidth)
            frame.CopyTo(_processingFrame);
        else
        {
            // Example: a 1920x1080 frame with a maximum width of 640 gives a scale of 0.333 and a
            // 640x360 result. The height is clamped to at least 1 for extremely wide frames.
            var scale = maximumWidth / (double)frame.Width;
            Cv2.Resize(frame, _processingFrame, new Size(maximumWidth,
                Math.Max((int)Math.Round(frame.Height * scale), 1)),
                interpolation: InterpolationFlags.Area);
        }
    }

    private PreviewFrame CapturePreview()
    {
        // Step is the byte length of each row, which can include padding. The buffer copies stride
        // times height bytes and passes the stride so the consumer can walk the rows correctly.
        var stride = (int)_processingFrame.Step();
        var pixels = new byte[stride * _processingFrame.Height];
        Marshal.Copy(_processingFrame.Data, pixels, 0, pixels.Length);
        return new PreviewFrame(pixels, _processingFrame.Width, _processingFrame.Height, stride);
    }
}
