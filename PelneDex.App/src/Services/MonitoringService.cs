/*
 * Runs a background worker that grabs camera frames, scales them, analyzes faces, matches their
 * embeddings against enrolled templates and feeds each observation to a security decision engine,
 * whose decisions can request a workstation lock. Start checks vision availability, templates and
 * health before enabling the engine and launching the thread. Stop cancels and joins the thread,
 * releases the camera and disables the engine. Every engine call, whether from the worker, public
 * methods or session and power handlers, is serialized by one gate. A steady finger-count gesture
 * from the live, authorized owner starts a timed grace that widens the engine policy, and a
 * sustained fist ends it early. Another component can lease the camera, which makes the worker
 * close the device and idle until the lease is disposed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using PelneDex.Core.Biometrics;
using PelneDex.Core.Configuration;
using PelneDex.Core.Events;
using PelneDex.Core.Platform;
using PelneDex.Core.Security;
using PelneDex.Core.Sessions;
using PelneDex.Core.Vision;
using PelneDex.Infrastructure.Persistence;
using PelneDex.Vision;
using PelneDex.Vision.Gestures;
using PelneDex.Windows.Cameras;
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace PelneDex.App.Services;

/// <summary>
/// Three kinds of thread touch this class: the worker running Run, callers of the public methods,
/// and whatever thread raises the session and power events.
/// </summary>
public sealed class MonitoringService : IDisposable
{
    private readonly SecurityDecisionEngine _engine;
    private readonly ICameraCapture _camera;
    private readonly VisionPipelineProvider _vision;
    private readonly EnrolledTemplateCache _templates;
    private readonly IWorkstationLocker _locker;
    private readonly IWindowsSessionMonitor _sessionMonitor;
    private readonly ISecurityEventSink _events;
    private readonly ConfigurationService _configuration;
    private readonly ApplicationHealth _health;
    private readonly TimeProvider _timeProvider;
    private readonly OwnerGuardService _ownerGuard;
    private readonly FingerCountEstimator _fingers;
    private readonly ILogger<MonitoringService> _logger;
    /// <summary>
    /// Held around every call into _engine, so engine state changes and the ApplyDecision that
    /// follows them happen as one step.
    /// </summary>
    private readonly Lock _engineGate = new();
    /// <summary>
    /// Guards _worker, _cancellation and _disposed across Start, Stop and Dispose.
    /// </summary>
    private readonly Lock _lifecycleGate = new();
    /// <summary>
    /// Reused buffer written by PrepareProcessingFrame each cycle and then read by face analysis,
    /// finger counting and preview capture in that same cycle.
    /// </summary>
    private readonly Mat _processingFrame = new();
    /// <summary>
    /// Set when a lease begins or ends so the worker's wait between cycles returns early and it
    /// reacts without waiting out the full delay.
    /// </summary>
    private readonly ManualResetEventSlim _leaseWake = new(false);
    /// <summary>
    /// Set by the worker once it has closed the device for a lease; LeaseCamera blocks on it.
    /// </summary>
    private readonly ManualResetEventSlim _cameraReleasedForLease = new(false);
    private readonly Lock _leaseGate = new();
    /// <summary>
    /// Volatile because lease callers write it and the worker reads it.
    /// </summary>
    private volatile bool _cameraLeased;
    /// <summary>
    /// A gesture must read the same on this many consecutive gesture checks. Checks run every third
    /// cycle, so cycles 3, 6 and 9 are the earliest that can start a grace.
    /// </summary>
    private const int RequiredStableGestureFrames = 3;
    private const int GestureEveryNthCycle = 3;
    /// <summary>
    /// UTC ticks at which the grace ends, or 0 when no grace is active. Accessed with Interlocked
    /// because Stop and CancelGrace may end the grace from other threads.
    /// </summary>
    private long _graceUntilTicks;
    /// <summary>
    /// Finger count that started the current grace, copied into snapshots while the grace lasts.
    /// </summary>
    private int _graceFingerCount;
    private int _lastGestureCount;
    private int _gestureStableFrames;
    /// <summary>
    /// Consecutive gesture checks during a grace that saw a closed fist.
    /// </summary>
    private int _fistFrames;
    private int _gestureThrottle;
    private CancellationTokenSource? _cancellation;
    private Thread? _worker;
    private volatile bool _previewRequested;
    private volatile bool _cameraOwned;
    /// <summary>
    /// Last state for which an event was published, so a repeated transition to the same state is
    /// not logged twice.
    /// </summary>
    private SecurityState _lastPublishedState;
    private bool _disposed;

    public MonitoringService(SecurityDecisionEngine engine, ICameraCapture camera, VisionPipelineProvider vision,
        EnrolledTemplateCache templates, IWorkstationLocker locker, IWindowsSessionMonitor sessionMonitor,
        ISecurityEventSink events, ConfigurationService configuration, ApplicationHealth health,
        OwnerGuardService ownerGuard, FingerCountEstimator fingers, TimeProvider timeProvider,
        ILogger<MonitoringService> logger)
    {
        _engine = engine;
        _camera = camera;
        _vision = vision;
        _templates = templates;
        _locker = locker;
        _sessionMonitor = sessionMonitor;
        _events = events;
        _configuration = configuration;
        _health = health;
        _ownerGuard = ownerGuard;
        _fingers = fingers;
        _timeProvider = timeProvider;
        _logger = logger;
        // Subscribed for the whole object lifetime, not just while running, so lock, unlock and
        // power changes reach the engine even when the worker is stopped.
        _sessionMonitor.SessionStateChanged += OnSessionStateChanged;
        _sessionMonitor.PowerTransitioned += OnPowerTransitioned;
    }

    /// <summary>
    /// Raised synchronously on the worker thread each cycle, and on the caller's thread from Stop.
    /// </summary>
    public event EventHandler<MonitoringSnapshot>? SnapshotUpdated;
    public SecurityState State => _engine.State;
    /// <summary>
    /// True only while the thread is alive, so after a cycle failure ends the loop this turns false
    /// even though _worker is still set.
    /// </summary>
    public bool IsRunning => _worker?.IsAlive == true;

    /// <summary>
    /// Whether the worker should capture raw preview frames. Off by default.
    /// This flag only produces frames, it never changes what is sent to recognition or liveness.
    /// </summary>
    public bool PreviewEnabled { get => _previewRequested; set => _previewRequested = value; }

    public void Start()
    {
        lock (_lifecycleGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (IsRunning) return;

            // Without usable vision models the engine is put into a fault state and no worker
            // starts.
            if (!_vision.IsAvailable)
            {
                _events.Publish(SecurityEventType.ModelIntegrityFailed, SecurityEventSeverity.Warning, _vision.Integrity.Status.ToString());

                lock (_engineGate)
                {
                    ApplyDecision(_engine.ReportFault(SecurityReason.EngineFault));
                }

                return;
            }

            // Templates are reloaded first so that a user enrolled since the last refresh counts
            // toward the check below.
            _templates.Refresh();

            // Refusing here leaves the engine untouched and publishes no ProtectionEnabled event.
            if (_templates.Templates.Count == 0 || !_health.CanProtect)
            {
                _logger.LogError("Monitoring refused to start: {TemplateCount} enrolled templates, health {Health}",
                    _templates.Templates.Count, _health.Issues);
                _events.Publish(SecurityEventType.MonitoringDegraded, SecurityEventSeverity.Warning, _health.Issues.ToString());
                return;
            }

            // The engine is enabled before the thread exists, so the first cycle already evaluates
            // under monitoring.
            lock (_engineGate) _engine.EnableMonitoring();
            _events.Publish(SecurityEventType.ProtectionEnabled, SecurityEventSeverity.Information);
            _cancellation = new CancellationTokenSource();
            // The token is taken here, since a Stop may clear the field before the worker runs.
            var cancellationToken = _cancellation.Token;
            // A background thread does not keep the process alive, and below-normal priority
            // leaves the foreground responsive while inference runs.
            _worker = new Thread(() => Run(cancellationToken))
            {
                IsBackground = true,
                Name = "PelneDex.Monitoring",
                Priority = ThreadPriority.BelowNormal
            };
            _worker.Start();
        }
    }

    /// <summary>
    /// The fields are swapped out under the lifecycle gate and the slow work happens outside it.
    /// The cleanup and ProtectionDisabled event run even when no worker was running.
    /// </summary>
    public void Stop()
    {
        Thread? worker;
        CancellationTokenSource? cancellation;

        lock (_lifecycleGate)
        {
            worker = _worker;
            cancellation = _cancellation;
            _worker = null;
            _cancellation = null;
        }

        cancellation?.Cancel();
        // Waits at most five seconds for the worker to notice cancellation and finish its current
        // cycle.
        worker?.Join(TimeSpan.FromSeconds(5));
        // Disposed only after the join, so the worker never observes a disposed token source.
        cancellation?.Dispose();
        // Ending grace restores the configured engine policy before monitoring is disabled.
        EndGrace();
        ResetGestureTracking();
        ReleaseCamera();

        lock (_engineGate) _engine.DisableMonitoring();
        _events.Publish(SecurityEventType.ProtectionDisabled, SecurityEventSeverity.Information);
        // An idle snapshot tells listeners the camera data has stopped.
        PublishSnapshot(CreateIdleSnapshot());
    }

    /// <summary>
    /// Lets another component use the camera exclusively. Monitoring releases
    /// the device, skips its frames, and reopens when the lease disposes.
    /// </summary>
    public IDisposable LeaseCamera(TimeSpan timeout)
    {
        // The release signal is reset before the flag is raised, so the wait below only succeeds
        // on a release made for this lease. Setting _leaseWake cuts the worker's current delay
        // short.
        lock (_leaseGate)
        {
            _cameraReleasedForLease.Reset();
            _cameraLeased = true;
            _leaseWake.Set();
        }

        // Only the worker's cycle sets the release signal, so the wait happens only while it runs
        // and lasts at most the given timeout.
        if (IsRunning)
        {
            _cameraReleasedForLease.Wait(timeout);
        }

        return new CameraLease(this);
    }

    /// <summary>
    /// Clears the lease and wakes the worker so its next cycle reopens the camera right away.
    /// </summary>
    private void EndLease()
    {
        lock (_leaseGate)
        {
            _cameraLeased = false;
            _leaseWake.Set();
        }
    }

    public void RefreshEnrolledUsers()
    {
        _templates.Refresh();
    }

    /// <summary>
    /// Goes through ApplyDecision so any lock request in the engine's answer is carried out.
    /// </summary>
    public void ClearCameraRecoveryHalt()
    {
        lock (_engineGate)
            ApplyDecision(_engine.ClearCameraRecoveryHalt());
    }

    public void ReportFault(SecurityReason reason)
    {
        lock (_engineGate)
            ApplyDecision(_engine.ReportFault(reason));
    }

    /// <summary>
    /// Dispose does not call Stop: it cancels and joins the worker and frees resources, but neither
    /// disables the engine nor publishes ProtectionDisabled. Setting _disposed under the gate makes
    /// a later Start throw.
    /// </summary>
    public void Dispose()
    {
        lock (_lifecycleGate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _sessionMonitor.SessionStateChanged -= OnSessionStateChanged;
        _sessionMonitor.PowerTransitioned -= OnPowerTransitioned;
        _cancellation?.Cancel();
        _worker?.Join(TimeSpan.FromSeconds(5));
        _cancellation?.Dispose();
        ReleaseCamera();
        _processingFrame.Dispose();
        _leaseWake.Dispose();
        _cameraReleasedForLease.Dispose();
    }

    /// <summary>
    /// Each pass times a cycle, publishes its snapshot with that time and sleeps for the rest of
    /// the period. Cancellation surfaces from Wait as OperationCanceledException. Any other failure
    /// except OutOfMemoryException is logged, reported to the engine as a fault, and ends the loop,
    /// so the worker exits until Start is called again.
    /// </summary>
    private void Run(CancellationToken cancellationToken)
    {
        var stopwatch = new Stopwatch();

        while (!cancellationToken.IsCancellationRequested)
        {
            stopwatch.Restart();

            try
            {
                var snapshot = ExecuteCycle();
                // The cycle time covers capture and evaluation but not the wait that follows.
                PublishSnapshot(snapshot with { CycleMilliseconds = stopwatch.Elapsed.TotalMilliseconds });
                // Passing the elapsed time lets Wait subtract processing time from the period.
                Wait(snapshot.State, stopwatch.Elapsed, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _logger.LogError(exception, "Monitoring cycle failed");
                _events.Publish(SecurityEventType.CriticalError, SecurityEventSeverity.Warning, exception.GetType().Name);

                lock (_engineGate)
                {
                    ApplyDecision(_engine.ReportFault(SecurityReason.EngineFault));
                }

                break;
            }
        }
    }

    /// <summary>
    /// Checks in order: session state, lease, camera open, frame grab. Each early exit returns an
    /// idle or camera-failure snapshot. Only a grabbed frame goes on to analysis, matching, gesture
    /// handling and engine evaluation.
    /// </summary>
    private MonitoringSnapshot ExecuteCycle()
    {
        // Configuration is read once so the whole cycle works against one consistent set of
        // settings.
        var configuration = _configuration.Current;

        // This path returns without calling the engine, so no evaluation or tick happens while the
        // session is locked or disconnected.
        if (_sessionMonitor.CurrentState is WindowsSessionState.Locked or WindowsSessionState.Disconnected)
        {
            // Never run recognition against the lock screen.
            ReleaseCamera();
            return CreateIdleSnapshot();
        }

        // Repeats every cycle while leased. Setting the release signal again is harmless.
        if (_cameraLeased)
        {
            ReleaseCamera();
            _cameraReleasedForLease.Set();
            return CreateIdleSnapshot();
        }

        if (!EnsureCameraOpen(configuration, out var status))
        {
            // Open failures still go through the engine so it sees the camera status. No faces,
            // regions or preview are reported.
            return EvaluateObservation(SecurityObservation.CameraFailure(_timeProvider.GetUtcNow(), status), [], null);
        }

        if (!_camera.TryGrab(out var frame))
        {
            return EvaluateObservation(SecurityObservation.CameraFailure(_timeProvider.GetUtcNow(), _camera.Status), [], null);
        }

        PrepareProcessingFrame(frame, configuration.Processing.ProcessingMaxWidth);

        // Gesture counting runs against the already-prepared processing frame, so it
        // only ever sees the same scale and coordinates the landmarker uses.
        var analyzed = _vision.Pipeline.Analyze(_processingFrame, new FaceAnalysisOptions(
            configuration.Thresholds,
            configuration.QualityThresholds,
            configuration.Processing.MaxTrackedFaces,
            EvaluateLiveness: true,
            GenerateEmbeddings: true));

        // Template list is read once so every face in this frame is matched against the same set.
        var templates = _templates.Templates;
        var detected = new List<DetectedFace>(analyzed.Count);
        var gestureRegions = new List<FaceRegion>(analyzed.Count);

        foreach (var face in analyzed)
        {
            // A face without an embedding gets a null match and can never satisfy the owner check
            // used for grace.
            var match = face.Embedding is { } embedding
                ? BiometricMatcher.Match(embedding, templates, configuration.Thresholds)
                : null;
            detected.Add(new DetectedFace(face.Region, face.DetectionScore, face.Quality, face.Liveness, match));
            gestureRegions.Add(face.Region);
        }

        var observation = SecurityObservation.FromFaces(_timeProvider.GetUtcNow(), detected);

        // Expiry is checked before gesture handling, so once a grace runs out, the same cycle can
        // already count toward a new one.
        UpdateGraceLifecycle();
        var graceActive = Interlocked.Read(ref _graceUntilTicks) != 0;

        if (configuration.GestureGraceEnabled)
        {
            // Example: with the counter at 5 this cycle makes it 6, and 6 % 3 == 0, so gestures
            // run; cycles 7 and 8 skip.
            _gestureThrottle++;
            var runGesture = _gestureThrottle % GestureEveryNthCycle == 0;

            // Without grace, a finger count can start one; during grace only the fist that cancels
            // it is looked for.
            if (runGesture && !graceActive) ProcessGesture(configuration, observation, gestureRegions);
            else if (runGesture && graceActive) ProcessGraceCancelGesture(observation, gestureRegions);
        }
        else
        {
            // Turning the feature off clears partial gesture progress, but a grace already running
            // continues until it expires or is cancelled.
            ResetGestureTracking();
        }

        // Preview is copied from the processing frame, so it shows the scaled image that analysis
        // used.
        var snapshot = EvaluateObservation(observation, gestureRegions, CapturePreview());

        // Read again because a cancel gesture earlier in this cycle may have ended the grace.
        if (Interlocked.Read(ref _graceUntilTicks) != 0)
        {
            snapshot = snapshot with { GraceActive = true, GraceRemainingSeconds = GraceRemainingSeconds(), GraceFingerCount = _graceFingerCount };
        }

        return snapshot;
    }

    /// <summary>
    /// Ends the grace once the clock reaches the stored tick; with no grace active it does nothing.
    /// </summary>
    private void UpdateGraceLifecycle()
    {
        var until = Interlocked.Read(ref _graceUntilTicks);
        if (until == 0) return;
        if (_timeProvider.GetUtcNow().UtcTicks >= until) EndGrace();
    }

    private double GraceRemainingSeconds()
    {
        var until = Interlocked.Read(ref _graceUntilTicks);
        if (until == 0) return 0;
        // Example: grace ends at 10:05:00 and it is 10:03:30, giving 90 seconds; past the end it
        // reports 0 instead of a negative value.
        var remaining = (new DateTimeOffset(until, TimeSpan.Zero) - _timeProvider.GetUtcNow()).TotalSeconds;
        return remaining > 0 ? remaining : 0;
    }

    private void ProcessGraceCancelGesture(SecurityObservation observation, IReadOnlyList<FaceRegion> regions)
    {
        // Losing the live owner between checks restarts the fist count.
        if (!OwnerAuthorizedLive(observation)) { _fistFrames = 0; return; }

        var gesture = _fingers.Count(_processingFrame, regions);

        // A fist means a hand was found with zero extended fingers; it must hold for three
        // consecutive gesture checks before the grace ends.
        if (gesture.HandDetected && gesture.FingerCount == 0)
        {
            _fistFrames++;
            if (_fistFrames >= RequiredStableGestureFrames)
            {
                _fistFrames = 0;
                EndGrace();
            }
        }
        else
        {
            _fistFrames = 0; // must be sustained, not a single blink
        }
    }

    /// <summary>
    /// Does nothing when no grace is active, because EndGrace checks the stored tick.
    /// </summary>
    public void CancelGrace() => EndGrace();

    /// <summary>
    /// Needs the live authorized owner and at least two fingers held steady over three gesture
    /// checks. The finger count becomes the grace length in minutes.
    /// </summary>
    private void ProcessGesture(AppConfiguration configuration, SecurityObservation observation, IReadOnlyList<FaceRegion> regions)
    {
        if (!OwnerAuthorizedLive(observation))
        {
            ResetGestureTracking();
            return;
        }

        var gesture = _fingers.Count(_processingFrame, regions);

        if (!gesture.HandDetected || gesture.FingerCount < 2)
        {
            ResetGestureTracking();
            return;
        }

        // Any change in finger count restarts the streak at 1 with the new count.
        if (gesture.FingerCount == _lastGestureCount)
        {
            _gestureStableFrames++;
        }
        else
        {
            _lastGestureCount = gesture.FingerCount;
            _gestureStableFrames = 1;
        }

        if (_gestureStableFrames >= RequiredStableGestureFrames)
        {
            // Example: three fingers with GestureMaxGraceMinutes at 5 gives 3 minutes, and at 2
            // gives 2 minutes. That setting must be at least 1, since Math.Clamp throws when its
            // minimum exceeds its maximum.
            var minutes = Math.Clamp(gesture.FingerCount, 1, configuration.GestureMaxGraceMinutes);
            StartGrace(minutes, gesture.FingerCount);
            // Cleared so the same held gesture does not restart the grace on later checks.
            ResetGestureTracking();
        }
    }

    private bool OwnerAuthorizedLive(SecurityObservation observation)
    {
        // With no guarded owner set, no face can authorize a gesture.
        if (_ownerGuard.OwnerUserId is not { } ownerId) return false;

        foreach (var face in observation.Faces)
        {
            // Grace needs an Authorized match to the guarded owner and a liveness result that allows
            // authorization. A weaker match or a spoofed face never counts.
            if (face.Match is { Confidence: IdentityConfidence.Authorized } match && match.UserId == ownerId
                && face.Liveness.AllowsAuthorization)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces the engine policy with one built from the configured policy, not from any earlier
    /// grace. Example: 3 minutes sets the absence grace to 3:00 and the authorization lifetime to
    /// 3:30. The end tick is stored only after the policy is in place.
    /// </summary>
    private void StartGrace(int minutes, int fingers)
    {
        var until = _timeProvider.GetUtcNow().AddMinutes(minutes);

        lock (_engineGate)
        {
            var policy = _configuration.Current.Policy;
            _engine.UpdatePolicy(policy with
            {
                AbsenceGracePeriod = TimeSpan.FromMinutes(minutes),
                AuthorizationLifetime = TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(30)
            });
        }

        Interlocked.Exchange(ref _graceUntilTicks, until.UtcTicks);
        _graceFingerCount = fingers;
        _events.Publish(SecurityEventType.OwnerGraceStarted, SecurityEventSeverity.Information, $"{minutes}min");
        _logger.LogInformation("Owner gesture grace started: {Minutes} minute(s), {Fingers} finger(s)", minutes, fingers);
    }

    private void EndGrace()
    {
        // The exchange lets exactly one caller see a non-zero value, so concurrent Stop,
        // CancelGrace and expiry restore the policy and publish OwnerGraceEnded only once.
        if (Interlocked.Exchange(ref _graceUntilTicks, 0) == 0) return;
        _graceFingerCount = 0;

        lock (_engineGate)
        {
            // Restores whatever policy the configuration holds now.
            _engine.UpdatePolicy(_configuration.Current.Policy);
        }

        _events.Publish(SecurityEventType.OwnerGraceEnded, SecurityEventSeverity.Information);
    }

    private void ResetGestureTracking()
    {
        _lastGestureCount = 0;
        _gestureStableFrames = 0;
        _fistFrames = 0;
    }

    /// <summary>
    /// Evaluates the observation and, when that yields no action and a state equal to the engine's
    /// current state, also ticks the engine. The tick's result replaces the decision only if it
    /// changed state or asked for an action. Both calls and ApplyDecision run under one hold of the
    /// gate.
    /// </summary>
    private MonitoringSnapshot EvaluateObservation(SecurityObservation observation, IReadOnlyList<FaceRegion> regions, PreviewFrame? preview)
    {
        SecurityDecision decision;

        lock (_engineGate)
        {
            decision = _engine.Evaluate(observation);

            // No recognition in flight: the engine is still running (for example a lock just landed
            // while unattended) and must progress on the monitoring clock.
            if (decision.Action == SecurityAction.None
                && decision.State == _engine.State)
            {
                var tick = _engine.Tick();
                if (tick.StateChanged || tick.Action != SecurityAction.None)
                {
                    decision = tick;
                }
            }

            ApplyDecision(decision);
        }

        // The first face is treated as primary for the quality issues reported in the snapshot.
        var primary = observation.Faces.Count > 0 ? observation.Faces[0] : null;

        return new MonitoringSnapshot(
            observation.Timestamp,
            decision.State,
            decision.Reason,
            observation.CameraStatus,
            observation.FaceCount,
            observation.BestMatch?.UserId,
            observation.BestMatch?.Similarity ?? 0,
            observation.Liveness.Outcome,
            observation.Liveness.Confidence,
            observation.FaceQualityScore,
            primary?.Quality.Issues ?? FaceQualityIssue.None,
            0,
            _engine.Evidence,
            regions,
            preview);
    }

    /// <summary>
    /// Every caller holds _engineGate, so lock requests are issued in the same order as engine
    /// decisions.
    /// </summary>
    private void ApplyDecision(SecurityDecision decision)
    {
        if (decision.StateChanged) LogStateTransition(decision);

        // Only RequestWorkstationLock triggers a lock. Other actions are logged above and nothing
        // more.
        if (decision.Action != SecurityAction.RequestWorkstationLock) return;

        _events.Publish(SecurityEventType.WorkstationLockRequested, SecurityEventSeverity.Warning, decision.Reason.ToString());

        // A false return from the locker is reported as a critical error event.
        if (!_locker.RequestLock())
        {
            _events.Publish(SecurityEventType.CriticalError, SecurityEventSeverity.Warning, "IWorkstationLocker");
        }
    }

    /// <summary>
    /// Publishes only when the state differs from the last published one. Example: two decisions in
    /// a row that both report CameraUnavailable with StateChanged produce one event.
    /// </summary>
    private void LogStateTransition(SecurityDecision decision)
    {
        if (decision.State == _lastPublishedState) return;
        _lastPublishedState = decision.State;

        var type = decision.State switch
        {
            SecurityState.CameraUnavailable => SecurityEventType.CameraUnavailable,
            _ => SecurityEventType.SecurityStateChanged
        };

        var severity = decision.State == SecurityState.CameraUnavailable ? SecurityEventSeverity.Warning : SecurityEventSeverity.Information;

        // A spoof reason overrides the type chosen from the state.
        if (decision.Reason is SecurityReason.SpoofSuspected or SecurityReason.SpoofConfirmed) // a takeover attempt is notable beyond a plain state change
        {
            type = SecurityEventType.SpoofSuspected;
            severity = SecurityEventSeverity.Warning;
        }

        _events.Publish(type, severity, $"{decision.State}:{decision.Reason}");
    }

    /// <summary>
    /// Returns true with Ok when the camera is already open and healthy. Otherwise it reopens from
    /// configuration and reports the camera's own status when that fails.
    /// </summary>
    private bool EnsureCameraOpen(AppConfiguration configuration, out CameraStatus status)
    {
        // The device is reused only while it is still Ok. A camera that dropped is closed,
        // reopened, and reports CameraRestored.
        if (_cameraOwned && _camera.Status == CameraStatus.Ok)
        {
            status = CameraStatus.Ok;
            return true;
        }

        // An empty device id reports NotConfigured without touching the camera.
        if (string.IsNullOrWhiteSpace(configuration.CameraDeviceId))
        {
            status = CameraStatus.NotConfigured;
            return false;
        }

        var result = _camera.Open(
            configuration.CameraDeviceId,
            configuration.Processing.RequestedCaptureWidth,
            configuration.Processing.RequestedCaptureHeight);

        _cameraOwned = result == CameraOpenResult.Opened;
        status = _camera.Status;

        if (_cameraOwned)
        {
            // Published on every successful open, including the first one after Start and each
            // reopen after a lease.
            _events.Publish(SecurityEventType.CameraRestored, SecurityEventSeverity.Information);
        }

        return _cameraOwned;
    }

    /// <summary>
    /// The owned flag makes repeated calls from the worker, Stop, Dispose and the power handler
    /// close the device only once.
    /// </summary>
    private void ReleaseCamera()
    {
        if (!_cameraOwned) return;
        _cameraOwned = false;
        _camera.Close();
    }

    /// <summary>
    /// Frames no wider than the limit are copied unscaled. Wider ones are scaled down, keeping the
    /// aspect ratio, with area interpolation. Example: 1920x1080 with a 640 limit gives scale 1/3
    /// and 640x360; the height never drops below 1.
    /// </summary>
    private void PrepareProcessingFrame(Mat frame, int maximumWidth)
    {
        if (frame.Width <= maximumWidth)
        {
            frame.CopyTo(_processingFrame);
            return;
        }

        var scale = (double)maximumWidth / frame.Width;
        Cv2.Resize(frame, _processingFrame,
            new Size(maximumWidth, Math.Max((int)Math.Round(frame.Height * scale), 1)),
            interpolation: InterpolationFlags.Area);
    }

    /// <summary>
    /// Copies Step times Height bytes, which includes any row padding, and passes the step so the
    /// consumer can walk rows. Example: 640 pixels of three bytes each give a step of at least
    /// 1920.
    /// </summary>
    private PreviewFrame? CapturePreview()
    {
        if (!_previewRequested || _processingFrame.Empty()) return null;

        var step = (int)_processingFrame.Step();
        var data = new byte[step * _processingFrame.Height];
        Marshal.Copy(_processingFrame.Data, data, 0, data.Length);
        return new PreviewFrame(data, _processingFrame.Width, _processingFrame.Height, step);
    }

    /// <summary>
    /// Sleeps for what is left of the period set by the state's rate. Example: rate 2 gives 500 ms;
    /// after 120 ms of work it waits 380 ms. Rates below 0.1 are treated as 0.1, capping the period
    /// at ten seconds, and an overrun skips the wait entirely.
    /// </summary>
    private void Wait(SecurityState state, TimeSpan elapsed, CancellationToken cancellationToken)
    {
        var processing = _configuration.Current.Processing;
        // Idle is slowest, Normal is the default, Elevated is for when something needs attention.
        var rate = processing.AdaptiveRateEnabled
            ? state switch
            {
                SecurityState.RecognitionUncertain or SecurityState.RecoveringAfterUnlock or SecurityState.UnknownPersonDetected
                    or SecurityState.SpoofSuspected or SecurityState.CameraUnavailable or SecurityState.PresenceGracePeriod => processing.ElevatedInferenceRate,
                SecurityState.LockRequested => processing.IdleInferenceRate,
                SecurityState.WorkstationLocked or SecurityState.Suspended => processing.IdleInferenceRate,
                _ => processing.NormalInferenceRate
            }
            : processing.NormalInferenceRate;

        // Preview keeps the loop at least at the elevated rate so the image stays fluid.
        if (_previewRequested) rate = Math.Max(rate, processing.ElevatedInferenceRate);

        var delay = TimeSpan.FromSeconds(1 / Math.Max(rate, 0.1)) - elapsed;

        if (delay > TimeSpan.Zero)
        {
            // Returns early on cancellation or a lease change. The reset afterwards keeps an old
            // wake from cutting the next wait short.
            WaitHandle.WaitAny([cancellationToken.WaitHandle, _leaseWake.WaitHandle], delay);
            _leaseWake.Reset();
        }

        // Throws OperationCanceledException, which Run treats as a normal exit.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Reports NotConfigured as the camera status whatever the device is doing, and reads engine
    /// state and evidence without taking _engineGate.
    /// </summary>
    private MonitoringSnapshot CreateIdleSnapshot()
    {
        return new MonitoringSnapshot(
            _timeProvider.GetUtcNow(),
            _engine.State,
            SecurityReason.None,
            CameraStatus.NotConfigured,
            0,
            null,
            0,
            LivenessOutcome.Unavailable,
            0,
            0,
            FaceQualityIssue.None,
            0,
            _engine.Evidence,
            [],
            null);
    }

    /// <summary>
    /// Handlers run synchronously; on the worker an exception from a handler is caught by Run as a
    /// cycle failure.
    /// </summary>
    private void PublishSnapshot(MonitoringSnapshot snapshot) => SnapshotUpdated?.Invoke(this, snapshot);

    /// <summary>
    /// Runs on whatever thread raises the event, serialized with the worker by the engine gate.
    /// Session states not listed are ignored.
    /// </summary>
    private void OnSessionStateChanged(object? sender, WindowsSessionState state)
    {
        lock (_engineGate)
        {
            switch (state)
            {
                case WindowsSessionState.Locked:
                    _events.Publish(SecurityEventType.WorkstationLocked, SecurityEventSeverity.Information);
                    ApplyDecision(_engine.SessionLocked());
                    break;
                case WindowsSessionState.Active:
                    _events.Publish(SecurityEventType.WorkstationUnlocked, SecurityEventSeverity.Information);
                    ApplyDecision(_engine.SessionUnlocked());
                    break;
                case WindowsSessionState.Disconnected:
                    ApplyDecision(_engine.Suspending());
                    break;
            }
        }
    }

    /// <summary>
    /// Any transition other than Suspending is treated as a resume. The camera closed on suspend is
    /// reopened by the worker's next cycle.
    /// </summary>
    private void OnPowerTransitioned(object? sender, PowerTransition transition)
    {
        lock (_engineGate)
        {
            if (transition == PowerTransition.Suspending)
            {
                ReleaseCamera();
                _events.Publish(SecurityEventType.SessionSuspended, SecurityEventSeverity.Information);
                ApplyDecision(_engine.Suspending());
            }
            else
            {
                _events.Publish(SecurityEventType.SessionResumed, SecurityEventSeverity.Information);
                ApplyDecision(_engine.Resumed());
            }
        }
    }

    /// <summary>
    /// Ends the lease once, however many times it is disposed. All leases share one flag, so
    /// disposing any lease clears it.
    /// </summary>
    private sealed class CameraLease(MonitoringService owner) : IDisposable
    {
        private bool _released;

        public void Dispose()
        {
            if (_released)
            {
                return;
            }

            _released = true;
            owner.EndLease();
        }
    }
}
