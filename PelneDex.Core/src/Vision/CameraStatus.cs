namespace PelneDex.Core.Vision;

/// <summary>The capture device's health, kept distinct from identity state.</summary>
/// <remarks>
/// The anti-pattern this exists to prevent compared a *count* against a
/// literal string, which is always false, so a contending process
/// manufactured an "unauthorized person" event. Camera trouble is a fact
/// about the device and must never be reported as a fact about a person.
/// </remarks>
public enum CameraStatus
{
    /// <summary>No index or URL has been chosen yet.</summary>
    NotConfigured = 0,

    /// <summary>
    /// Only Ok means frames are arriving; every other value describes the device, never a person at
    /// the desk.
    /// </summary>
    Ok = 1,
    Disconnected = 2,
    PermissionDenied = 3,

    /// <summary>Another process holds the device. Retried with backoff, never treated as a breach.</summary>
    Busy = 4,

    /// <summary>Frames have stopped arriving on a device that claimed to be open.</summary>
    Stalled = 5,

    /// <summary>Any other failure, including decoder faults, which are logged and never fatal.</summary>
    Error = 6
}
