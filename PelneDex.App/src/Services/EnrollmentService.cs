/*
 * Runs one face enrollment session at a time. StartSession opens the configured camera and clears
 * the sample buffers. CaptureSample grabs a frame, downsizes it, and runs face analysis with
 * embeddings and liveness; on commit it keeps the embedding, pose and quality score. Complete
 * builds a template from those embeddings, applies the owner and duplicate rules, persists the
 * template and user, refreshes the caches and ends the session. Every public member takes one lock
 * because the buffers, the session flag and the retry counter are shared across calls.
 */
using PelneDex.Core.Biometrics;
using PelneDex.Core.Configuration;
using PelneDex.Core.Events;
using PelneDex.Core.Platform;
using PelneDex.Core.Storage;
using PelneDex.Core.Users;
using PelneDex.Core.Vision;
using PelneDex.Infrastructure.Persistence;
using PelneDex.Vision;
using PelneDex.Windows.Cameras;
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace PelneDex.App.Services;

/// <summary>
/// Result of one CaptureSample call. Accepted is true only when a committed frame was stored; a
/// clean preview returns Rejection None with Accepted false.
/// </summary>
public sealed record EnrollmentAttempt(
    bool Accepted,
    EnrollmentRejection Rejection,
    FaceQualityIssue QualityIssues,
    double QualityScore,
    double LivenessConfidence,
    EnrollmentStep NextStep,
    int AcceptedSamples,
    int RequiredSamples,
    PreviewFrame? Preview);

/// <summary>
/// On a duplicate hit, Succeeded is false but UserId and Quality are still filled, along with the
/// matching user's id and name; other failures carry Guid.Empty and nulls.
/// </summary>
public sealed record EnrollmentOutcome(bool Succeeded, Guid UserId, EnrollmentQuality? Quality, Guid? DuplicateOfUserId, string? DuplicateDisplayName);

public sealed class EnrollmentService : IDisposable
{
    /// <summary>
    /// Minimum Euclidean distance in (yaw, pitch) between a new pose and every stored pose; for
    /// example (0.10, 0.00) and (0.13, 0.04) are 0.05 apart, so the new one is rejected.
    /// </summary>
    private const double MinimumPoseSeparation = 0.055;
    /// <summary>
    /// Once this many committed attempts in a row fail the pose check, the check passes
    /// unconditionally; storing a sample resets the count.
    /// </summary>
    private const int MaximumPoseRetriesBeforeRelaxing = 25;
    private readonly ICameraCapture _camera;
    private readonly VisionPipelineProvider _vision;
    private readonly IAuthorizedUserRepository _users;
    private readonly IBiometricTemplateStore _templateStore;
    private readonly EnrolledTemplateCache _templateCache;
    private readonly CachedAuthorizationDirectory _directory;
    private readonly ConfigurationService _configuration;
    private readonly ISecurityEventSink _events;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<EnrollmentService> _logger;
    private readonly Lock _gate = new();
    /// <summary>
    /// Reused buffer holding the current, possibly resized frame; both analysis and the preview
    /// read it, and only Dispose releases it.
    /// </summary>
    private readonly Mat _processingFrame = new();
    /// <summary>
    /// Parallel lists: index i in each of these three describes the same committed sample.
    /// </summary>
    private readonly List<float[]> _samples = [];
    private readonly List<(double Yaw, double Pitch)> _poses = [];
    private readonly List<double> _qualityScores = [];
    private bool _sessionActive;
    private int _rejectedAttempts;
    private bool _disposed;

    public EnrollmentService(ICameraCapture camera, VisionPipelineProvider vision, IAuthorizedUserRepository users, IBiometricTemplateStore templateStore, EnrolledTemplateCache templateCache, CachedAuthorizationDirectory directory, ConfigurationService configuration, ISecurityEventSink events, TimeProvider timeProvider, ILogger<EnrollmentService> logger)
    {
        _camera = camera;
        _vision = vision;
        _users = users;
        _templateStore = templateStore;
        _templateCache = templateCache;
        _directory = directory;
        _configuration = configuration;
        _events = events;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// One sample per EnrollmentStep value, so adding an enum member raises the count Complete
    /// demands.
    /// </summary>
    public int RequiredSamples => Enum.GetValues<EnrollmentStep>().Length;
    public bool SessionActive => _sessionActive;

    /// <summary>
    /// Returns false without touching existing state when vision is unavailable, no camera id is
    /// configured, or the camera fails to open.
    /// </summary>
    public bool StartSession()
    {
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_vision.IsAvailable)
        {
            return false;
        }

        var configuration = _configuration.Current;
        if (string.IsNullOrWhiteSpace(configuration.CameraDeviceId))
        {
            return false;
        }

        var result = _camera.Open(
            configuration.CameraDeviceId,
            configuration.Processing.RequestedCaptureWidth,
            configuration.Processing.RequestedCaptureHeight);
        if (result != CameraOpenResult.Opened)
        {
            return false;
        }

        // Buffers are reset only after the camera opened, so a failed start leaves an earlier
        // session's samples intact.
        _samples.Clear();
        _poses.Clear();
        _qualityScores.Clear();
        _rejectedAttempts = 0;
        _sessionActive = true;
        return true;
    }

    /// <summary>
    /// With commit false the same checks run as a preview, but nothing is stored and the pose retry
    /// counter does not advance.
    /// </summary>
    public EnrollmentAttempt CaptureSample(bool commit)
    {
        using var scope = _gate.EnterScope();
        if (!_sessionActive)
        {
            return Rejected(EnrollmentRejection.CameraUnavailable, default, 0, 0, null);
        }

        if (!_camera.TryGrab(out var frame))
        {
            return Rejected(EnrollmentRejection.CameraUnavailable, default, 0, 0, null);
        }

        var configuration = _configuration.Current;
        // Must run before CapturePreview, which copies from the processing buffer rather than the
        // raw frame.
        PrepareProcessingFrame(frame, configuration.Processing.ProcessingMaxWidth);
        var preview = CapturePreview();
        var analysis = _vision.Pipeline.Analyze(_processingFrame, new FaceAnalysisOptions(
            configuration.Thresholds,
            configuration.QualityThresholds,
            configuration.Processing.MaxTrackedFaces,
            GenerateEmbeddings: true,
            EvaluateLiveness: true));

        // Exactly one face is required; zero and several faces are separate rejections.
        if (analysis.Count == 0)
        {
            return Rejected(EnrollmentRejection.NoFace, default, 0, 0, preview);
        }

        if (analysis.Count > 1)
        {
            return Rejected(EnrollmentRejection.MultipleFaces, default, 0, 0, preview);
        }

        var face = analysis[0];
        var issues = face.Quality.Issues;
        if (!face.Quality.IsUsable)
        {
            return Rejected(EnrollmentRejection.LowQuality, issues, face.Quality.Score, 0, preview);
        }

        // Only Live passes; a suspected spoof also publishes a warning event, and any other
        // outcome counts as uncertain.
        switch (face.Liveness.Outcome)
        {
            case LivenessOutcome.SpoofSuspected:
                _events.Publish(SecurityEventType.SpoofSuspected, SecurityEventSeverity.Warning, nameof(EnrollmentService));
                return Rejected(EnrollmentRejection.LivenessFailed, issues, face.Quality.Score, face.Liveness.Confidence, preview);
            case LivenessOutcome.Live:
                break;
            default:
                return Rejected(EnrollmentRejection.LivenessUncertain, issues, face.Quality.Score, face.Liveness.Confidence, preview);
        }

        if (face.Embedding is not { } embedding)
        {
            return Rejected(EnrollmentRejection.EmbeddingUnavailable, issues, face.Quality.Score, face.Liveness.Confidence, preview);
        }

        var pose = (face.Yaw, face.Pitch);
        // The pose check comes after quality and liveness, so the retry counter only ever counts
        // pose rejections.
        if (!HasSufficientPoseSeparation(pose))
        {
            if (commit)
            {
                _rejectedAttempts++;
            }

            return Rejected(EnrollmentRejection.PoseTooSimilar, issues, face.Quality.Score, face.Liveness.Confidence, preview);
        }

        if (!commit)
        {
            // NextStep here is the step the next committed sample would fill.
            return new EnrollmentAttempt(false, EnrollmentRejection.None, issues, face.Quality.Score, face.Liveness.Confidence, CurrentStep(), _samples.Count, RequiredSamples, preview);
        }

        _samples.Add(embedding);
        _poses.Add(pose);
        _qualityScores.Add(face.Quality.Score);
        // Reset so each new sample gets its own allowance of pose retries.
        _rejectedAttempts = 0;

        return new EnrollmentAttempt(true, EnrollmentRejection.None, issues, face.Quality.Score, face.Liveness.Confidence, CurrentStep(), _samples.Count, RequiredSamples, preview);
    }

    public EnrollmentOutcome Complete(string displayName, UserRole role, DateTimeOffset? validFrom, DateTimeOffset? validUntil, Guid? replacingUserId, bool allowDuplicate)
    {
        using var scope = _gate.EnterScope();
        // On failure here nothing is cleared, so the caller can keep capturing and call Complete
        // again.
        if (!_sessionActive || _samples.Count < RequiredSamples)
        {
            return new EnrollmentOutcome(false, Guid.Empty, null, null, null);
        }

        // A new Owner is allowed only when no enabled owner exists, or when replacingUserId names
        // a stored user whose role is Owner.
        if (role == UserRole.Owner)
        {
            var replacingOwner = replacingUserId is { } ownerReplacementId && _users.Find(ownerReplacementId) is { Role: UserRole.Owner };
            if (!replacingOwner && _users.CountOwners(enabledOnly: true) > 0)
            {
                return new EnrollmentOutcome(false, Guid.Empty, null, null, null);
            }
        }

        var now = _timeProvider.GetUtcNow();
        // Replacing keeps the existing id so the template and user record stay tied to the same
        // identity.
        var userId = replacingUserId ?? Guid.NewGuid();
        // Template quality input is the mean of the committed scores; for example 0.8, 0.9 and 0.7
        // give 0.8.
        var template = BiometricTemplate.Create(userId, _samples, _qualityScores.Average(), now);

        if (!allowDuplicate)
        {
            // A duplicate hit leaves the session and samples in place, so the caller can retry
            // with allowDuplicate set.
            var duplicate = FindDuplicate(template, userId);
            if (duplicate is not null)
            {
                return new EnrollmentOutcome(false, userId, template.Quality, duplicate.Id, duplicate.DisplayName);
            }
        }

        // If replacingUserId matches no stored user, a new user is created under that id.
        var existing = replacingUserId is { } id ? _users.Find(id) : null;
        var oldReference = existing?.BiometricTemplateReference;
        // The new template is saved before the user upsert; the old template is deleted only
        // afterwards and only when its reference differs, so the stored user always points at a
        // saved template.
        var templateReference = _templateStore.Save(template);
        var user = existing is not null
            ? existing with
            {
                DisplayName = displayName,
                Role = role,
                UpdatedAt = now,
                ValidFrom = validFrom,
                ValidUntil = validUntil,
                BiometricTemplateReference = templateReference,
                Quality = template.Quality
            }
            : new AuthorizedUser
            {
                Id = userId,
                DisplayName = displayName,
                Role = role,
                CreatedAt = now,
                UpdatedAt = now,
                Enabled = true,
                ValidFrom = validFrom,
                ValidUntil = validUntil,
                BiometricTemplateReference = templateReference,
                Quality = template.Quality
            };
        _users.Upsert(user);
        if (!string.IsNullOrWhiteSpace(oldReference) && oldReference != templateReference)
        {
            _templateStore.Delete(oldReference);
        }

        // Both caches are refreshed so later lookups and duplicate checks see this user.
        _directory.Refresh();
        _templateCache.Refresh();
        _events.Publish(existing is null ? SecurityEventType.UserEnrolled : SecurityEventType.UserReEnrolled, SecurityEventSeverity.Information, role.ToString());
        // Closes the camera and clears the samples, so a finished session cannot be completed
        // twice.
        EndSessionCore();
        return new EnrollmentOutcome(true, userId, template.Quality, null, null);
    }

    public void CancelSession()
    {
        using var scope = _gate.EnterScope();
        EndSessionCore();
    }

    public void Dispose()
    {
        // Safe to call repeatedly; later calls return early once _disposed is set.
        using var scope = _gate.EnterScope();
        if (_disposed)
        {
            return;
        }

        EndSessionCore();
        _processingFrame.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// The camera is closed only for an active session, but the buffers are cleared either way.
    /// </summary>
    private void EndSessionCore()
    {
        if (_sessionActive)
        {
            _camera.Close();
            _sessionActive = false;
        }

        _samples.Clear();
        _poses.Clear();
        _qualityScores.Clear();
        _rejectedAttempts = 0;
    }

    /// <summary>
    /// Returns the directory entry of the first cached template, in cache order, whose best
    /// similarity to the new centroid reaches AuthorizedSimilarity. That is not necessarily the
    /// closest match. The user being re-enrolled is skipped so it cannot match itself.
    /// </summary>
    private AuthorizedUser? FindDuplicate(BiometricTemplate template, Guid userId)
    {
        var threshold = _configuration.Current.Thresholds.AuthorizedSimilarity;
        foreach (var enrolled in _templateCache.Templates)
        {
            if (enrolled.UserId == userId)
            {
                continue;
            }

            var similarity = enrolled.Template.BestSimilarity(template.Centroid);
            if (similarity >= threshold)
            {
                return _directory.Find(enrolled.UserId);
            }
        }

        return null;
    }

    private bool HasSufficientPoseSeparation((double Yaw, double Pitch) pose)
    {
        // The first pose always passes, and so does any pose once the retry limit is reached.
        if (_poses.Count == 0 || _rejectedAttempts >= MaximumPoseRetriesBeforeRelaxing)
        {
            return true;
        }

        foreach (var existing in _poses)
        {
            var distance = Math.Sqrt(Math.Pow(pose.Yaw - existing.Yaw, 2) + Math.Pow(pose.Pitch - existing.Pitch, 2));
            if (distance < MinimumPoseSeparation)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Clamped so that once all samples are in, the last step keeps being reported; with 5 steps
    /// and 5 samples it returns index 4.
    /// </summary>
    private EnrollmentStep CurrentStep()
    {
        var steps = Enum.GetValues<EnrollmentStep>();
        return steps[Math.Min(_samples.Count, steps.Length - 1)];
    }

    private EnrollmentAttempt Rejected(
        EnrollmentRejection rejection,
        FaceQualityIssue issues,
        double qualityScore,
        double livenessConfidence,
        PreviewFrame? preview)
    {
        return new EnrollmentAttempt(false, rejection, issues, qualityScore, livenessConfidence, CurrentStep(), _samples.Count, RequiredSamples, preview);
    }

    /// <summary>
    /// Frames at or under the maximum width are copied unchanged; wider ones are scaled to that
    /// width with the aspect ratio kept. For example, 1920x1080 with a maximum of 640 gives a ratio
    /// of one third and a height of 360. The height never drops below 1, and area interpolation
    /// suits downscaling.
    /// </summary>
    private void PrepareProcessingFrame(Mat frame, int maximumWidth)
    {
        if (frame.Width <= maximumWidth)
        {
            frame.CopyTo(_processingFrame);
            return;
        }

        var ratio = (double)maximumWidth / frame.Width;
        Cv2.Resize(frame, _processingFrame, new Size(maximumWidth, Math.Max((int)Math.Round(frame.Height * ratio), 1)), 0, 0, InterpolationFlags.Area);
    }

    /// <summary>
    /// Copies stride times height bytes, row padding included, into a new array, so the preview
    /// stays valid when the buffer is reused; the stride is passed so readers can step through
    /// rows.
    /// </summary>
    private PreviewFrame CapturePreview()
    {
        var stride = (int)_processingFrame.Step();
        var pixels = new byte[stride * _processingFrame.Height];
        System.Runtime.InteropServices.Marshal.Copy(_processingFrame.Data, pixels, 0, pixels.Length);
        return new PreviewFrame(pixels, _processingFrame.Width, _processingFrame.Height, stride);
    }
}
