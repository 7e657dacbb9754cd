// Stand-in for the Windows session host (the Windows layer's WindowsSessionMonitor on
// SystemEvents), which runs only on Windows. A caller locks, unlocks, suspends and resumes the
// session; as with the real notifications, nothing is delivered before Start.
using PelneDex.Core.Sessions;

namespace PelneDex.Stubs;

/// <summary>A session whose switches and power transitions the caller raises.</summary>
public sealed class ManualSessionMonitor : IWindowsSessionMonitor
{
    private volatile WindowsSessionState _state = WindowsSessionState.Unknown;
    private volatile bool _started;

    public WindowsSessionState CurrentState => _state;

    public event EventHandler<WindowsSessionState>? SessionStateChanged;

    public event EventHandler<PowerTransition>? PowerTransitioned;

    public void Start() => _started = true;

    public void Lock() => Switch(WindowsSessionState.Locked);

    public void Unlock() => Switch(WindowsSessionState.Active);

    public void Suspend() => Power(PowerTransition.Suspending);

    public void Resume() => Power(PowerTransition.Resumed);

    public void Dispose() => _started = false;

    private void Switch(WindowsSessionState state)
    {
        if (!_started) return;
        _state = state;
        SessionStateChanged?.Invoke(this, state);
    }

    private void Power(PowerTransition transition)
    {
        if (_started) PowerTransitioned?.Invoke(this, transition);
    }
}
