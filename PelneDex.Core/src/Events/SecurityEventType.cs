/*
 * Kinds of security-history events, passed with a severity to ISecurityEventSink.Publish and
 * ISecurityEventRepository.Append. Members carry explicit, contiguous values from 0 to 37, grouped
 * by area, and the newest member sits at the end.
 */
namespace PelneDex.Core.Events;

/// <summary>Everything worth recording in the security history.</summary>
public enum SecurityEventType
{
    ApplicationStarted = 0,
    ApplicationStopped = 1,

    ProtectionEnabled = 2,
    ProtectionDisabled = 3,
    ProtectionPaused = 4,
    ProtectionResumed = 5,

    SecurityStateChanged = 6,

    UnknownPersonDetected = 7,
    SpoofSuspected = 8,
    PrivacyBreachDetected = 9,

    /// <summary>
    /// Requesting and confirming a lock are separate events because the platform can decline a lock
    /// request.
    /// </summary>
    WorkstationLockRequested = 10,
    WorkstationLocked = 11,
    WorkstationUnlocked = 12,
    SessionSuspended = 13,
    SessionResumed = 14,

    /// <summary>
    /// Camera events describe the device, never a person.
    /// </summary>
    CameraUnavailable = 15,
    CameraRestored = 16,
    MonitoringDegraded = 17,

    UserEnrolled = 18,
    UserReEnrolled = 19,
    UserRevoked = 20,
    UserDisabled = 21,
    UserEnabled = 22,
    TemporaryUserExpired = 23,

    ConfigurationChanged = 24,
    ModelLoadFailed = 25,
    ModelIntegrityFailed = 26,
    StorageFailure = 27,
    CriticalError = 28,

    OwnerGuardChallenged = 29,
    OwnerGuardPassed = 30,
    OwnerGuardFailed = 31,
    OwnerGuardLockout = 32,
    OwnerGuardSettingsChanged = 33,
    OwnerPassphraseChanged = 34,
    OwnerGraceStarted = 35,
    OwnerGraceEnded = 36,

    /// <summary>A user's validity window was changed.</summary>
    UserValidityChanged = 37
}
