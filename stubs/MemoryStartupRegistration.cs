// Stand-in for the start-at-sign-in entry (the Windows layer's RegistryStartupRegistration under
// HKCU\...\Run), which runs only on Windows. It keeps the entry's state in memory.
using PelneDex.Core.Platform;

namespace PelneDex.Stubs;

/// <summary>A start entry held for the instance's lifetime.</summary>
public sealed class MemoryStartupRegistration : IStartupRegistration
{
    private volatile bool _enabled;

    public bool IsEnabled() => _enabled;

    public void SetEnabled(bool enabled) => _enabled = enabled;
}
