/*
 * Turns timestamped face observations and session lifecycle events into a security state and, when
 * evidence persists long enough, a request to lock the workstation. Lifecycle methods clear
 * presence evidence and jump to a fixed state. Evaluate sorts each frame's faces and hands the
 * frame to exactly one evaluator, in this precedence: camera outage, spoof, unknown or privacy
 * breach, authorized, uncertain, absence. The evaluators compare "since" timestamps and streak
 * counters kept in fields against SecurityPolicy thresholds, and a recovery window after start,
 * unlock or resume holds back absence, uncertainty and camera locks. Once a lock is requested,
 * observations are ignored and Tick re-issues the request until the attempt limit is reached.
 */
using PelneDex.Core.Users;
using PelneDex.Core.Vision;

namespace PelneDex.Core.Security;

/// <summary>
/// All state lives in plain mutable fields with no locking, and every public method reads and
/// writes those same fields.
/// </summary>
public sealed class SecurityDecisionEngine
{
    private readonly TimeProvider _timeProvider;
    private readonly IAuthorizationDirectory _authorizationDirectory;
    /// <summary>
    /// Swapped by UpdatePolicy without touching any counters, so new thresholds apply at once to
    /// streaks already in progress.
    /// </summary>
    private SecurityPolicy _policy;
    private SecurityState _state;
    private bool _monitoringEnabled;
    /// <summary>
    /// Set once MaxConsecutiveCameraLocks is reached; while it is set, outages only report
    /// CameraUnavailable and never request a lock.
    /// </summary>
    private bool _cameraRecoveryHalted;
    /// <summary>
    /// Counts locks caused by camera outages; ResetPresenceEvidence leaves it alone, so it carries
    /// across lock and unlock cycles.
    /// </summary>
    private int _consecutiveCameraLocks;
    /// <summary>
    /// Retry bookkeeping used only while the state is LockRequested.
    /// </summary>
    private int _lockAttempts;
    private DateTimeOffset? _lastLockRequestAt;
    private DateTimeOffset? _lastAuthorizedAt;
    private Guid? _lastAuthorizedUserId;
    /// <summary>
    /// Each "since" field holds the first timestamp of the current streak; the evaluators assign
    /// with ??= so the earliest time is kept.
    /// </summary>
    private DateTimeOffset? _noFaceSince;
    private DateTimeOffset? _unknownSince;
    private DateTimeOffset? _spoofSince;
    private DateTimeOffset? _uncertainSince;
    private DateTimeOffset? _cameraOutageSince;
    /// <summary>
    /// Start of the recovery window; null means no window is active.
    /// </summary>
    private DateTimeOffset? _recoveryStartedAt;
    private int _consecutiveAuthorized;
    private int _consecutiveUnknown;
    private int _consecutiveSpoof;

    public SecurityDecisionEngine(
        TimeProvider timeProvider,
        IAuthorizationDirectory authorizationDirectory,
        SecurityPolicy policy)
    {
        _timeProvider = timeProvider;
        _authorizationDirectory = authorizationDirectory;
        _policy = policy;
    }

    public SecurityState State => _state;
    public SecurityPolicy Policy => _policy;
    public bool MonitoringEnabled => _monitoringEnabled;
    public bool CameraRecoveryHalted => _cameraRecoveryHalted;

    /// <summary>
    /// Each read builds a fresh snapshot from value-typed fields, so later engine changes do not
    /// show up in a snapshot already taken.
    /// </summary>
    public SecurityEvidenceSnapshot Evidence => new(
        _lastAuthorizedAt,
        _lastAuthorizedUserId,
        _noFaceSince,
        _unknownSince,
        _spoofSince,
        _uncertainSince,
        _cameraOutageSince,
        _recoveryStartedAt,
        _consecutiveAuthorized,
        _consecutiveUnknown,
        _consecutiveSpoof,
        _consecutiveCameraLocks,
        _cameraRecoveryHalted);

    public void UpdatePolicy(SecurityPolicy policy)
    {
        _policy = policy;
    }

    /// <summary>
    /// Clears the camera halt and outage tracking and opens a recovery window at now, so no
    /// absence, uncertainty or camera lock fires until RecoveryWindow has elapsed.
    /// </summary>
    public SecurityDecision EnableMonitoring()
    {
        var now = _timeProvider.GetUtcNow();
        _monitoringEnabled = true;
        ResetPresenceEvidence();
        _cameraRecoveryHalted = false;
        _consecutiveCameraLocks = 0;
        _cameraOutageSince = null;
        _recoveryStartedAt = now;
        return Transition(SecurityState.StartingMonitoring, SecurityAction.None, SecurityReason.MonitoringStarting, now);
    }

    /// <summary>
    /// Leaves the camera halt and lock counter as they are; Evaluate ignores every observation
    /// while monitoring is off.
    /// </summary>
    public SecurityDecision DisableMonitoring()
    {
        var now = _timeProvider.GetUtcNow();
        _monitoringEnabled = false;
        ResetPresenceEvidence();
        _recoveryStartedAt = null;
        return Transition(SecurityState.ProtectionDisabled, SecurityAction.None, SecurityReason.MonitoringDisabled, now);
    }

    /// <summary>
    /// Confirms that the lock took effect: clearing the retry bookkeeping moves the state out of
    /// LockRequested, which stops Tick from re-issuing the request.
    /// </summary>
    public SecurityDecision SessionLocked()
    {
        var now = _timeProvider.GetUtcNow();
        _lockAttempts = 0;
        _lastLockRequestAt = null;
        ResetPresenceEvidence();
        return Transition(SecurityState.WorkstationLocked, SecurityAction.None, SecurityReason.SessionLocked, now);
    }

    /// <summary>
    /// Unlocking opens a new recovery window, so the returning user has time to be recognised
    /// before absence can lock again.
    /// </summary>
    public SecurityDecision SessionUnlocked()
    {
        var now = _timeProvider.GetUtcNow();
        ResetPresenceEvidence();
        if (!_monitoringEnabled)
        {
            return Transition(SecurityState.ProtectionDisabled, SecurityAction.None, SecurityReason.MonitoringDisabled, now);
        }

        _recoveryStartedAt = now;
        return Transition(SecurityState.RecoveringAfterUnlock, SecurityAction.None, SecurityReason.SessionUnlocked, now);
    }

    public SecurityDecision Suspending()
    {
        var now = _timeProvider.GetUtcNow();
        ResetPresenceEvidence();
        return Transition(SecurityState.Suspended, SecurityAction.None, SecurityReason.SessionSuspended, now);
    }

    public SecurityDecision Resumed()
    {
        var now = _timeProvider.GetUtcNow();
        ResetPresenceEvidence();
        if (!_monitoringEnabled)
        {
            return Transition(SecurityState.ProtectionDisabled, SecurityAction.None, SecurityReason.MonitoringDisabled, now);
        }

        _recoveryStartedAt = now;
        return Transition(SecurityState.StartingMonitoring, SecurityAction.None, SecurityReason.SessionResumed, now);
    }

    /// <summary>
    /// Evidence is kept, but Error rejects observations and Tick leaves it unchanged, so only a
    /// lifecycle method moves the engine out of it.
    /// </summary>
    public SecurityDecision ReportFault(SecurityReason reason)
    {
        var now = _timeProvider.GetUtcNow();
        return Transition(SecurityState.Error, SecurityAction.None, reason, now);
    }

    /// <summary>
    /// Besides clearing the halt, this restarts recovery so a camera still failing gets a fresh
    /// outage tolerance and a fresh lock budget.
    /// </summary>
    public SecurityDecision ClearCameraRecoveryHalt()
    {
        var now = _timeProvider.GetUtcNow();
        _cameraRecoveryHalted = false;
        _consecutiveCameraLocks = 0;
        _cameraOutageSince = null;
        ResetPresenceEvidence();
        if (!_monitoringEnabled)
        {
            return Transition(SecurityState.ProtectionDisabled, SecurityAction.None, SecurityReason.MonitoringDisabled, now);
        }

        _recoveryStartedAt = now;
        return Transition(SecurityState.StartingMonitoring, SecurityAction.None, SecurityReason.MonitoringStarting, now);
    }

    /// <summary>
    /// Uses TimeProvider time, while Evaluate uses the observation's own timestamp.
    /// </summary>
    public SecurityDecision Tick()
    {
        var now = _timeProvider.GetUtcNow();

        if (_state == SecurityState.LockRequested)
        {
            return EvaluateLockConfirmation(now);
        }

        // Example: AuthorizationLifetime 30 s, last confirmed at 10:00:00, Tick at 10:00:31 gives
        // RecognitionUncertain; that state no longer matches here, so the expiry is reported only
        // once.
        if (_state == SecurityState.Protected && _lastAuthorizedAt is { } authorizedAt)
        {
            if (now - authorizedAt > _policy.AuthorizationLifetime)
            {
                // Starts the uncertainty clock, so a following uncertain frame counts this time
                // toward UncertaintyTolerance.
                _uncertainSince ??= now;
                return Transition(SecurityState.RecognitionUncertain, SecurityAction.None, SecurityReason.AuthorizationExpired, now);
            }
        }

        return Unchanged(SecurityReason.None, now);
    }

    public SecurityDecision Evaluate(SecurityObservation observation)
    {
        var now = observation.Timestamp;
        // Rejected frames update no evidence at all.
        if (!_monitoringEnabled || !AcceptsObservations)
        {
            return Unchanged(SecurityReason.None, now);
        }

        if (observation.CameraStatus != CameraStatus.Ok)
        {
            return EvaluateCameraOutage(now);
        }

        // The first good frame after an outage ends the camera-lock streak and lifts a halt,
        // because a halt is only set while _cameraOutageSince is non-null.
        if (_cameraOutageSince is not null)
        {
            _cameraOutageSince = null;
            _consecutiveCameraLocks = 0;
            _cameraRecoveryHalted = false;
        }

        var classification = Classify(observation, now);

        // A single spoofed face outweighs every other face in the frame.
        if (classification.Spoof > 0)
        {
            return EvaluateSpoof(now);
        }

        _spoofSince = null;
        _consecutiveSpoof = 0;

        // Example: one authorized and one unknown face count as unknown only under
        // StrictPrivacyMode; two authorized faces count as unknown when
        // AllowMultipleAuthorizedUsers is false.
        var countsAsUnknown = (classification.Unknown > 0 && classification.Authorized == 0)
            || (classification.Unknown > 0 && classification.Authorized > 0 && _policy.StrictPrivacyMode)
            || (classification.Authorized > 1 && !_policy.AllowMultipleAuthorizedUsers);

        if (countsAsUnknown)
        {
            // Only unknown faces with no authorized face is a confirmed stranger; the other cases
            // are reported as a privacy breach.
            var reason = classification.Unknown > 0 && classification.Authorized == 0
                ? SecurityReason.UnknownPersonConfirmed
                : SecurityReason.PrivacyBreach;
            return EvaluateUnknown(now, reason);
        }

        _unknownSince = null;
        _consecutiveUnknown = 0;

        if (classification.Authorized > 0)
        {
            return EvaluateAuthorized(now, classification.PrimaryAuthorizedUser);
        }

        _consecutiveAuthorized = 0;

        // Total is observation.FaceCount, not the sum of the tallies, so a frame that reports
        // faces but has no authorized or unknown face goes to the uncertain path rather than
        // absence.
        if (classification.Total != 0)
        {
            return EvaluateUncertain(now);
        }

        return EvaluateAbsence(now);
    }

    private bool AcceptsObservations => _state is not
        (SecurityState.ProtectionDisabled or
        SecurityState.WorkstationLocked or
        SecurityState.Suspended or
        SecurityState.LockRequested or
        SecurityState.Error);

    /// <summary>
    /// Each face lands in exactly one bucket, checked in order: spoof, unusable or not live enough,
    /// no match, uncertain match, authorized, otherwise unknown.
    /// </summary>
    private FaceClassification Classify(SecurityObservation observation, DateTimeOffset now)
    {
        var authorized = 0;
        var unknown = 0;
        var spoof = 0;
        var uncertain = 0;
        Guid? primaryAuthorizedUser = null;
        // Starting at MinValue lets the first authorized face always become the primary user.
        var bestAuthorizedSimilarity = double.MinValue;

        foreach (var face in observation.Faces)
        {
            if (face.Liveness.Outcome == LivenessOutcome.SpoofSuspected)
            {
                spoof++;
                continue;
            }

            if (!face.Quality.IsUsable || !face.Liveness.AllowsAuthorization)
            {
                uncertain++;
                continue;
            }

            if (face.Match is null)
            {
                unknown++;
                continue;
            }

            if (face.Match.Confidence == IdentityConfidence.Uncertain)
            {
                uncertain++;
                continue;
            }

            // A confident match that the directory rejects at this time, or any other confidence
            // level, falls through to unknown.
            if (face.Match.Confidence == IdentityConfidence.Authorized
                && face.Match.UserId is { } userId
                && _authorizationDirectory.IsAuthorized(userId, now))
            {
                authorized++;
                // The strict comparison keeps the earlier face when similarities tie.
                if (face.Match.Similarity > bestAuthorizedSimilarity)
                {
                    bestAuthorizedSimilarity = face.Match.Similarity;
                    primaryAuthorizedUser = face.Match.UserId;
                }

                continue;
            }

            unknown++;
        }

        return new FaceClassification(
            observation.FaceCount,
            authorized,
            unknown,
            spoof,
            uncertain,
            primaryAuthorizedUser);
    }

    /// <summary>
    /// Example: with AuthorizedConfirmationCount 3, the first two frames return Unchanged and the
    /// third moves to Protected; the counter keeps growing, so each later authorized frame
    /// refreshes _lastAuthorizedAt.
    /// </summary>
    private SecurityDecision EvaluateAuthorized(DateTimeOffset now, Guid? userId)
    {
        _noFaceSince = null;
        _uncertainSince = null;
        _consecutiveAuthorized++;

        if (_consecutiveAuthorized < _policy.AuthorizedConfirmationCount)
        {
            return Unchanged(SecurityReason.AuthorizedPresence, now);
        }

        _lastAuthorizedAt = now;
        _lastAuthorizedUserId = userId;
        _recoveryStartedAt = null;
        return Transition(SecurityState.Protected, SecurityAction.None, SecurityReason.AuthorizedPresence, now);
    }

    /// <summary>
    /// The absence clock starts even inside the recovery window. Example: window 15 s, grace 10 s,
    /// empty from second 0: the first frame after second 15 locks at once.
    /// </summary>
    private SecurityDecision EvaluateAbsence(DateTimeOffset now)
    {
        _uncertainSince = null;
        _noFaceSince ??= now;

        if (IsWithinRecoveryWindow(now))
        {
            return Unchanged(SecurityReason.AbsenceGrace, now);
        }

        if (now - _noFaceSince.Value >= _policy.AbsenceGracePeriod)
        {
            return RequestLock(SecurityReason.AbsenceTimeout, now);
        }

        return Transition(SecurityState.PresenceGracePeriod, SecurityAction.None, SecurityReason.AbsenceGrace, now);
    }

    /// <summary>
    /// Same timing as absence, measured against UncertaintyTolerance; any absence streak ends here.
    /// </summary>
    private SecurityDecision EvaluateUncertain(DateTimeOffset now)
    {
        _noFaceSince = null;
        _uncertainSince ??= now;

        if (IsWithinRecoveryWindow(now))
        {
            return Unchanged(SecurityReason.RecognitionUncertain, now);
        }

        if (now - _uncertainSince.Value >= _policy.UncertaintyTolerance)
        {
            return RequestLock(SecurityReason.RecognitionUncertaintyTimeout, now);
        }

        return Transition(SecurityState.RecognitionUncertain, SecurityAction.None, SecurityReason.RecognitionUncertain, now);
    }

    private SecurityDecision EvaluateUnknown(DateTimeOffset now, SecurityReason confirmedReason)
    {
        _consecutiveAuthorized = 0;
        _noFaceSince = null;
        _uncertainSince = null;
        _unknownSince ??= now;
        _consecutiveUnknown++;

        // Confirmation comes from the count, or from elapsed time once at least two frames exist.
        // The two-frame floor stops a single frame confirming when UnknownConfirmationWindow is
        // zero. Example: count 5, window 3 s, frames at 0, 1, 2 and 3.1 s lock on the fourth
        // frame.
        var unknownConfirmed = _consecutiveUnknown >= _policy.UnknownConfirmationCount
            || (_consecutiveUnknown >= 2
                && now - _unknownSince.Value >= _policy.UnknownConfirmationWindow);

        if (unknownConfirmed)
        {
            return RequestLock(confirmedReason, now);
        }

        return Transition(SecurityState.UnknownPersonDetected, SecurityAction.None, SecurityReason.UnknownPersonSuspected, now);
    }

    /// <summary>
    /// Spoof confirmation depends on the frame count only, with no time window, and the recovery
    /// window does not delay it.
    /// </summary>
    private SecurityDecision EvaluateSpoof(DateTimeOffset now)
    {
        _consecutiveAuthorized = 0;
        _noFaceSince = null;
        _uncertainSince = null;
        _unknownSince = null;
        _consecutiveUnknown = 0;
        _spoofSince ??= now;
        _consecutiveSpoof++;

        if (_consecutiveSpoof >= _policy.SpoofConfirmationCount)
        {
            return RequestLock(SecurityReason.SpoofConfirmed, now);
        }

        return Transition(SecurityState.SpoofSuspected, SecurityAction.None, SecurityReason.SpoofSuspected, now);
    }

    private SecurityDecision EvaluateCameraOutage(DateTimeOffset now)
    {
        _consecutiveAuthorized = 0;
        _consecutiveUnknown = 0;
        _consecutiveSpoof = 0;
        _noFaceSince = null;
        _uncertainSince = null;
        _unknownSince = null;
        _spoofSince = null;
        // Not cleared by ResetPresenceEvidence, so tolerance keeps running from the original
        // outage start across lock and unlock.
        _cameraOutageSince ??= now;

        if (_cameraRecoveryHalted)
        {
            return Transition(SecurityState.CameraUnavailable, SecurityAction.None, SecurityReason.CameraRecoveryHalted, now);
        }

        // Example: MaxConsecutiveCameraLocks 2 and a camera that never recovers. Past the
        // tolerance a lock is requested (count 1); after unlock and the recovery window a second
        // one follows (count 2); the next frame halts recovery.
        if (IsWithinRecoveryWindow(now) || now - _cameraOutageSince.Value < _policy.CameraOutageTolerance)
        {
            return Transition(SecurityState.CameraUnavailable, SecurityAction.None, SecurityReason.CameraOutage, now);
        }

        if (_consecutiveCameraLocks >= _policy.MaxConsecutiveCameraLocks)
        {
            _cameraRecoveryHalted = true;
            return Transition(SecurityState.CameraUnavailable, SecurityAction.None, SecurityReason.CameraRecoveryHalted, now);
        }

        _consecutiveCameraLocks++;
        return RequestLock(SecurityReason.CameraOutageTimeout, now);
    }

    /// <summary>
    /// Example: MaxLockAttempts 3, retry 5 s, first request at t0. Ticks at t5 and t10 re-request
    /// (attempts 2 and 3), and t15 moves to Error. Retries report changed as false because the
    /// state stays LockRequested.
    /// </summary>
    private SecurityDecision EvaluateLockConfirmation(DateTimeOffset now)
    {
        if (_lastLockRequestAt is { } lastRequest && now - lastRequest < _policy.LockRetryInterval)
        {
            return Unchanged(SecurityReason.None, now);
        }

        if (_lockAttempts >= _policy.MaxLockAttempts)
        {
            return Transition(SecurityState.Error, SecurityAction.None, SecurityReason.LockNotConfirmed, now);
        }

        _lockAttempts++;
        _lastLockRequestAt = now;
        return new SecurityDecision(
            SecurityState.LockRequested,
            SecurityAction.RequestWorkstationLock,
            SecurityReason.LockNotConfirmed,
            now,
            false);
    }

    private SecurityDecision RequestLock(SecurityReason reason, DateTimeOffset now)
    {
        // Starts at 1 because this call itself issues the first lock request.
        _lockAttempts = 1;
        _lastLockRequestAt = now;
        _recoveryStartedAt = null;
        return Transition(SecurityState.LockRequested, SecurityAction.RequestWorkstationLock, reason, now);
    }

    /// <summary>
    /// Half-open window: at exactly RecoveryWindow after the start it is already closed.
    /// </summary>
    private bool IsWithinRecoveryWindow(DateTimeOffset now)
    {
        return _recoveryStartedAt is { } recoveryStartedAt
            && now - recoveryStartedAt < _policy.RecoveryWindow;
    }

    /// <summary>
    /// Leaves camera outage tracking, the halt, lock retries and the recovery start untouched.
    /// </summary>
    private void ResetPresenceEvidence()
    {
        _lastAuthorizedAt = null;
        _lastAuthorizedUserId = null;
        _noFaceSince = null;
        _unknownSince = null;
        _spoofSince = null;
        _uncertainSince = null;
        _consecutiveAuthorized = 0;
        _consecutiveUnknown = 0;
        _consecutiveSpoof = 0;
    }

    private SecurityDecision Transition(
        SecurityState state,
        SecurityAction action,
        SecurityReason reason,
        DateTimeOffset now)
    {
        // Changed reports only a state difference; a same-state transition still carries its
        // action and reason.
        var changed = _state != state;
        _state = state;
        return new SecurityDecision(state, action, reason, now, changed);
    }

    /// <summary>
    /// Always carries SecurityAction.None, whatever the current state.
    /// </summary>
    private SecurityDecision Unchanged(SecurityReason reason, DateTimeOffset now)
    {
        return new SecurityDecision(_state, SecurityAction.None, reason, now, false);
    }

    /// <summary>
    /// Per-frame tallies from Classify; the primary user is the authorized face with the highest
    /// similarity.
    /// </summary>
    private readonly record struct FaceClassification(
        int Total,
        int Authorized,
        int Unknown,
        int Spoof,
        int Uncertain,
        Guid? PrimaryAuthorizedUser);
}
