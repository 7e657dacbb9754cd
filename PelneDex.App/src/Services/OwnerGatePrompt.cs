using System.Windows;
using PelneDex.App.Localization;
using PelneDex.App.Views;
using PelneDex.Core.Security.OwnerGuard;

namespace PelneDex.App.Services;

/// <summary>
/// Demands owner verification for a protected administrative action. Returns <c>true</c> when the
/// action may proceed (no verification needed or the owner was verified), and <c>false</c>
/// otherwise. The prompt sheet is anchored to the currently active application window.
/// </summary>
public sealed class OwnerGatePrompt
{
    private readonly OwnerGuardService _guard;
    private readonly OwnerVerificationService _verification;
    private readonly ILocalizer _localizer;

    public OwnerGatePrompt(OwnerGuardService guard, OwnerVerificationService verification, ILocalizer localizer)
    {
        _guard = guard;
        _verification = verification;
        _localizer = localizer;
    }

    /// <summary>Whether a verification prompt would currently be shown.</summary>
    public bool IsActive => _guard.RequiresVerification();

    public bool Demand(ProtectedAction action)
    {
        if (!_guard.RequiresVerification())
            return true;

        // The challenge is logged before the window opens, so prompts the user cancels still count
        // toward the audit trail.
        _guard.NotifyChallenge();

        // The prompt is parented only to a window that is both active and visible, so a hidden or
        // background window never hosts it.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive && window.IsVisible);
        var prompt = new OwnerGateWindow(_guard, _verification, _localizer, action);
        // A window that is not loaded yet cannot be an owner, so the prompt centers on screen and
        // stays topmost to avoid opening behind other windows.
        if (owner is { IsLoaded: true })
            prompt.Owner = owner;
        else
        {
            prompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            prompt.Topmost = true;
        }
        // Closing the dialog without a positive result yields null or false, and both deny the
        // action.
        return prompt.ShowDialog() == true;
    }
}
