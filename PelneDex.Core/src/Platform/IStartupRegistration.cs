namespace PelneDex.Core.Platform;

/// <summary>
/// Per-user registration of the application to start at sign-in.
/// </summary>
/// <remarks>
/// Written through <c>HKCU\...\Run</c>, which is the one startup location
/// that needs neither elevation nor a service. The alternatives either
/// require administrator approval on every save (machine-wide keys, scheduled
/// tasks at highest integrity) or a 45-75 MB resident process before anyone
/// is at the machine, which violates this project's resource budget.
/// </remarks>
public interface IStartupRegistration
{
    /// <summary>True when the application is registered to start.</summary>
    bool IsEnabled();

    /// <summary>
    /// Registers or removes the application from the start of the sign-in
    /// sequence. Idempotent: setting the value it already has writes nothing,
    /// which keeps the field out of redundant registry churn and out of any
    /// backup diff that runs against it.
    /// </summary>
    void SetEnabled(bool enabled);
}
