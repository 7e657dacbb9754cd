namespace PelneDex.Core.Security;

/// <summary>The workstation-level security state.</summary>
/// <remarks>
/// These describe what the workstation is doing about the person at it, not
/// who that person is. Separating posture from identity is what lets the
/// engine keep a lock in place after the intruder has left, or refuse to
/// unlock when a second face appears in frame.
///
/// The ordering carries no meaning: it is stabilized for archives and for the
/// tray. A new state is appended.
/// </remarks>
public enum SecurityState
{
    /// <summary>Nothing has been evaluated yet. Shown briefly before the first decision.</summary>
    Initializing = 0,

    /// <summary>The user stopped protection; the policy is inert.</summary>
    ProtectionDisabled = 1,

    /// <summary>Protection was just enabled and the engine is waiting to capture a real observation before deciding.</summary>
    StartingMonitoring = 2,

    /// <summary>The owner is confirmed at their desk and the workstation is unlocked.</summary>
    Protected = 3,

    /// <summary>
    /// A confirmed absence is inside its configured grace window, so a short
    /// glance away as a phone rings does not lock.
    /// </summary>
    PresenceGracePeriod = 4,

    /// <summary>
    /// The engine is genuinely unsure: a face was present but too poor to
    /// trust, or similarity sat in the uncertainty band. Not a threat and
    /// not an absence; it gets its own escalation deadline so a muffled
    /// camera cannot sit on a face too poorly lit to match indefinitely.
    /// </summary>
    RecognitionUncertain = 5,

    /// <summary>Someone other than the owner is at the workstation, not yet confirmed; confirmation requests a lock.</summary>
    UnknownPersonDetected = 6,

    /// <summary>
    /// A spoof indicator is active. Spoof frames in a row up to the policy's
    /// SpoofConfirmationCount request a lock.
    /// </summary>
    SpoofSuspected = 7,

    /// <summary>
    /// The camera is gone. Treated as absence after the outage window:
    /// a covered lens is the most direct defeat of a camera monitor, and
    /// camera contention is what reaches a lock on the original reference design.
    /// </summary>
    CameraUnavailable = 8,

    /// <summary>The engine has decided to lock and the platform has been asked.</summary>
    LockRequested = 9,

    /// <summary>The platform reported the workstation is locked.</summary>
    WorkstationLocked = 10,

    /// <summary>
    /// The machine is unlocked but the owner is not yet re-verified. Over
    /// this single boundary the reference project went from locking the
    /// desktop to showing a wrong-face suspension to losing its camera.
    /// </summary>
    RecoveringAfterUnlock = 11,

    /// <summary>Session or power event while protected; evaluation paused.</summary>
    Suspended = 12,

    /// <summary>Recoverable error; monitoring is not believed healthy and leans protective.</summary>
    Error = 13
}
