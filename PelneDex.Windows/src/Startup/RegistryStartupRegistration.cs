using Microsoft.Win32;
using PelneDex.Core.Platform;

namespace PelneDex.Windows.Startup;

/// <summary>
/// Registers the program to start at sign-in with a value under
/// <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c> holding its quoted path.
/// </summary>
public sealed class RegistryStartupRegistration : IStartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PelneDex";

    /// <summary>True only when the value points at this executable, so a moved program re-registers.</summary>
    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string command && command == Command();
    }

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            if (IsEnabled()) return;
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            key.SetValue(ValueName, Command(), RegistryValueKind.String);
            return;
        }

        using var existing = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (existing?.GetValue(ValueName) is null) return;
        existing.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>The path is quoted so a folder name with spaces is not split into arguments.</summary>
    private static string Command()
        => $"\"{Environment.ProcessPath ?? throw new InvalidOperationException("The program path is unknown.")}\"";
}
