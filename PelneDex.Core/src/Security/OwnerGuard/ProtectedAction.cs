namespace PelneDex.Core.Security.OwnerGuard;

/// <summary>An operation that carries a meaningful risk to security or data.</summary>
/// <remarks>
/// <para>
/// Not a general permission: <c>ReportAnIssue</c> is deliberately
/// absent because a user blocked from reporting a problem is more likely to
/// work around the guard than to be deterred by it.
/// </para>
/// <para>
/// Values are the original stable numbers, so a saved selection of these
/// means the same thing here as it did on disk.
/// </para>
/// </remarks>
public enum ProtectedAction
{
    /// <summary>
    /// Values match the stored numbers; renumbering would change the meaning of saved selections.
    /// </summary>
    StopProtection = 0,
    ExitApplication = 1,
    ChangeSecuritySettings = 2,
    ManageUsers = 3,
    ChangeSystemSettings = 4,
    ChangeOwnerGuard = 5
}
