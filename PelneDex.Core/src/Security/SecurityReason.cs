namespace PelneDex.Core.Security;

/// <summary>What caused a state transition.</summary>
/// <remarks>
/// Every transition that can lock a workstation must carry one of these, and
/// that is enforced structurally rather than by convention: producing a lock
/// action requires a reason. A system that can explain "locked because the
/// identity belief was assumed present past its expiry" is debuggable. One
/// that can only record "state changed" is not.
/// </remarks>
public enum SecurityReason
{
    /// <summary>
    /// Zero means no cause; a lock action must carry a reason other than this.
    /// </summary>
    None = 0,

    /// <summary>Monitoring was stopped by request, not by an observed event.</summary>
    MonitoringDisabled = 1,
    /// <summary>
    /// Protection has just been enabled and no observation has been made yet.
    /// </summary>
    MonitoringStarting = 2,

    /// <summary>A positive identity verification held inside its freshness window.</summary>
    AuthorizedPresence = 3,
    /// <summary>The owner is not on camera, inside the departure grace period.</summary>
    AbsenceGrace = 4,
    /// <summary>The grace period ran out and no fresh authorized face arrived.</summary>
    AbsenceTimeout = 5,

    /// <summary>No identity confirmed and the camera saw one or more faces.</summary>
    UnknownPersonSuspected = 6,
    /// <summary>Unknown presence held for the confirmation count or window: someone else in the room.</summary>
    UnknownPersonConfirmed = 7,

    /// <summary>More than one face in frame, a measured intrusion indicator.</summary>
    PrivacyBreach = 8,
    /// <summary>A spoof was seen while the owner is not confirmed present.</summary>
    SpoofSuspected = 9,
    /// <summary>Spoof frames in a row reached the confirmation count: presentation attack confirmed.</summary>
    SpoofConfirmed = 10,

    /// <summary>Faces were seen, but none was usable, live enough or confidently matched.</summary>
    RecognitionUncertain = 11,
    /// <summary>Uncertainty outlasted its window without resolving.</summary>
    RecognitionUncertaintyTimeout = 12,

    /// <summary>No fresh authorized frame arrived within the authorization lifetime.</summary>
    AuthorizationExpired = 13,

    /// <summary>The camera reported a hardware-level outage.</summary>
    CameraOutage = 14,
    /// <summary>The camera has been out long enough that absence can no longer be believed.</summary>
    CameraOutageTimeout = 15,
    /// <summary>Post-unlock recovery stopped because the camera stayed dark.</summary>
    CameraRecoveryHalted = 16,

    /// <summary>The desktop was locked externally while monitoring.</summary>
    SessionLocked = 17,
    /// <summary>The desktop was unlocked while monitoring.</summary>
    SessionUnlocked = 18,
    /// <summary>The machine suspended.</summary>
    SessionSuspended = 19,
    /// <summary>The machine resumed from suspend.</summary>
    SessionResumed = 20,

    /// <summary>The platform refused or failed to lock.</summary>
    LockNotConfirmed = 21,

    /// <summary>An internal fault, configuration fallback, or compromised security hook.</summary>
    EngineFault = 22
}
