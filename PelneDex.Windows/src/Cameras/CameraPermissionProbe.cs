using Microsoft.Win32;

namespace PelneDex.Windows.Cameras;

/// <summary>
/// Reads Windows' camera privacy switches that govern a desktop program: camera access for the
/// device, for this user, and for desktop apps. Each is a <c>Value</c> of <c>Allow</c> or
/// <c>Deny</c> under the CapabilityAccessManager ConsentStore <c>webcam</c> key.
/// </summary>
public sealed class CameraPermissionProbe
{
    private const string ConsentStorePath = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

    /// <summary>True when any of the three switches denies access; a missing value allows it.</summary>
    public bool IsAccessDenied()
        => IsDenied(Registry.LocalMachine, ConsentStorePath)
           || IsDenied(Registry.CurrentUser, ConsentStorePath)
           || IsDenied(Registry.CurrentUser, ConsentStorePath + @"\NonPackaged");

    private static bool IsDenied(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
    }
}
