using PelneDex.Core.Security;

namespace PelneDex.App.Services;

/// <summary>The single source of truth for what the main primary action does.</summary>
public enum PrimaryActionKind
{
    /// <summary>Add the first Owner (setup incomplete).</summary>
    AddOwner,

    /// <summary>Select a camera.</summary>
    SelectCamera,

    /// <summary>Some other setup step, usually completed in Settings.</summary>
    CompleteSetup,

    /// <summary>No health issue; safe to start monitoring.</summary>
    StartProtection,

    /// <summary>Monitoring already running.</summary>
    StopProtection,

    /// <summary>Recovery action required (configuration/templates damaged).</summary>
    Recovery,

    /// <summary>Critical integrity fault; nothing actionable on the main panel itself.</summary>
    Unavailable
}
