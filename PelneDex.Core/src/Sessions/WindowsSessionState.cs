namespace PelneDex.Core.Sessions;

/// <summary>What Windows says about the interactive session.</summary>
/// <remarks>
/// Suspension sits in the security state machine rather than as a parallel
/// flag pair, because session, power, and protection used to be three
/// independent booleans and were the only place this codebase could reach
/// a state labelled contradictorily.
/// </remarks>
public enum WindowsSessionState
{
    /// <summary>No observation yet. Fail protective.</summary>
    Unknown = 0,

    /// <summary>
    /// Only Active is an unlocked interactive session; Locked, Disconnected and LoggedOff all mean
    /// no one is at the desktop.
    /// </summary>
    Active = 1,
    Locked = 2,
    Disconnected = 3,
    LoggedOff = 4
}
