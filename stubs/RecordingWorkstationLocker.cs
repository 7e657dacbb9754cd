// Stand-in for the workstation lock (the Windows layer's WorkstationLocker calling
// LockWorkStation), which runs only on Windows. It accepts each request and counts it; the lock
// itself is a session switch the caller raises on the session stand-in.
using PelneDex.Core.Sessions;

namespace PelneDex.Stubs;

/// <summary>Records each lock request.</summary>
public sealed class RecordingWorkstationLocker : IWorkstationLocker
{
    private int _requests;

    /// <summary>How many locks were requested so far.</summary>
    public int Requests => Volatile.Read(ref _requests);

    public bool RequestLock()
    {
        Interlocked.Increment(ref _requests);
        return true;
    }
}
