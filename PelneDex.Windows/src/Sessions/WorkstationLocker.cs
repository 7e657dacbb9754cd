using System.Runtime.InteropServices;
using PelneDex.Core.Sessions;

namespace PelneDex.Windows.Sessions;

/// <summary>Asks Windows to lock the workstation through <c>LockWorkStation</c>.</summary>
public sealed partial class WorkstationLocker : IWorkstationLocker
{
    /// <summary>
    /// LockWorkStation returns as soon as the request is queued; the lock itself follows
    /// asynchronously and is observed through the session monitor.
    /// </summary>
    public bool RequestLock() => LockWorkStation();

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool LockWorkStation();
}
