namespace PelneDex.Core.Sessions;

/// <summary>
/// Observes the Windows session.
/// </summary>
/// <remarks>
/// <para>
/// This is where the two reference designs diverged hardest. One treated a
/// session lock as a user closing the application, tearing protection down
/// silently. The other double-registered session notifications, which
/// delivers every event twice and corrupted the counter tracking whether
/// another process was competing for the camera. Both are removed by design
/// here: one registration, one meaning per event.
/// </para>
/// </remarks>
public interface IWindowsSessionMonitor : IDisposable
{
    /// <summary>
    /// Starts as Unknown until the first observation, which callers treat protectively.
    /// </summary>
    WindowsSessionState CurrentState { get; }

    /// <summary>
    /// Raised once per event, because Start registers only once.
    /// </summary>
    event EventHandler<WindowsSessionState>? SessionStateChanged;

    /// <summary>Fires across a suspend or resume of the machine itself.</summary>
    event EventHandler<PowerTransition>? PowerTransitioned;

    /// <summary>
    /// Registers for notifications. Must be called once, on the window
    /// thread that receives them.
    /// </summary>
    void Start();
}
