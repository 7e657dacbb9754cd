namespace PelneDex.Core.Sessions;

/// <summary>
/// Asks the operating system to lock the workstation.
/// </summary>
/// <remarks>
/// A request, not a guarantee: the platform can decline (policy disables
/// <c>rundll32.exe user32.dll,LockWorkStation</c>, and locking is impossible while
/// another desktop holds the input queue). Whether the lock actually
/// happened is reported back separately after a confirmation read, because
/// acting on a return value rather than on observed state is how both
/// reference designs ended up showing suspension screens over an unlocked
/// desktop at some point in their history.
/// </remarks>
public interface IWorkstationLocker
{
    /// <summary>Returns <c>true</c> when the platform accepted the request.</summary>
    bool RequestLock();
}
