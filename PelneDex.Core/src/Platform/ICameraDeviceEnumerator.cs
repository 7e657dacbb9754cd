namespace PelneDex.Core.Platform;

/// <summary>
/// How a camera open attempt ended.
/// </summary>
public enum CameraOpenResult
{
    /// <summary>
    /// Busy and PermissionDenied are kept apart from NotFound so contention or denial is not read
    /// as a missing device.
    /// </summary>
    Opened = 0,
    NotFound = 1,
    PermissionDenied = 2,
    Busy = 3,
    Error = 4
}

/// <summary>
/// Lists the capture devices currently present on the machine.
/// </summary>
public interface ICameraDeviceEnumerator
{
    /// <summary>
    /// Reflects devices present at the time of the call; call again to see hot-plugged cameras.
    /// </summary>
    IReadOnlyList<CameraDevice> Enumerate();
}
