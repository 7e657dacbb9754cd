namespace PelneDex.Core.Sessions;

/// <summary>Suspend or resume of the machine itself.</summary>
public enum PowerTransition
{
    /// <summary>
    /// Explicit values keep the pair stable for any consumer that stores them.
    /// </summary>
    Suspending = 0,
    Resumed = 1
}
