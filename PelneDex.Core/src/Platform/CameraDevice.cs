namespace PelneDex.Core.Platform;

/// <summary>
/// A camera device discovered by the platform layer.
/// </summary>
public sealed record CameraDevice(
    /// <summary>Platform adapter's stable identifier for the device.</summary>
    string DeviceId,
    /// <summary>Human-readable display name of the camera.</summary>
    string DisplayName,
    /// <summary>Index of the camera within the platform's enumeration.</summary>
    int Index);
