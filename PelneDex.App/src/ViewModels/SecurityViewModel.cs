/*
 * Backs a WPF settings panel with two independent halves: security policy fields mirrored from
 * ConfigurationService, and owner-guard fields mirrored from OwnerGuardService. Load and LoadGuard
 * copy stored state into observable properties. The save commands read those properties back, but
 * only after OwnerGatePrompt.Demand succeeds, and a refusal can trigger a reload so the panel
 * shows stored values again. Choosing a non-Custom profile overwrites the policy fields with that
 * profile's preset, and guard change events are handed to the UI thread before the guard fields
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.App.Views;
using PelneDex.Core.Security;
using PelneDex.Core.Security.OwnerGuard;
using WpfApplication = System.Windows.Application;

namespace PelneDex.App.ViewModels;

public sealed partial class SecurityViewModel : ObservableObject
{
    private readonly ConfigurationService _configuration;
    private readonly ApplicationCoordinator _coordinator;
    private readonly OwnerGuardService _guard;
    private readonly OwnerGatePrompt _gate;
    private readonly ILocalizer _localizer;

    [ObservableProperty] private SecurityProfile _profile;
    /// <summary>
    /// Held in seconds for binding; Load rounds it to one decimal place.
    /// </summary>
    [ObservableProperty] private double _absenceGraceSeconds;
    [ObservableProperty] private string _absenceExplanation = string.Empty;
    [ObservableProperty] private bool _strictPrivacyMode;
    [ObservableProperty] private bool _allowMultipleAuthorizedUsers;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _advancedVisible;
    [ObservableProperty] private double _authorizedSimilarity;
    [ObservableProperty] private double _liveConfidence;
    [ObservableProperty] private double _spoofConfidence;
    [ObservableProperty] private bool _gestureGraceEnabled;
    /// <summary>
    /// Held as a double for binding; Save rounds it to whole minutes.
    /// </summary>
    [ObservableProperty] private double _gestureMaxGraceMinutes;

    [ObservableProperty] private OwnerVerificationMode _guardMode;
    [ObservableProperty] private bool _guardAllowCameraFallback;
    [ObservableProperty] private bool _guardHasPassphrase;
    [ObservableProperty] private string _guardStatusText = string.Empty;
    [ObservableProperty] private string _passphraseButtonLabel = string.Empty;
    [ObservableProperty] private bool _guardVisible;
    [ObservableProperty] private string _guardStatusMessage = string.Empty;

    public SecurityViewModel(
        ConfigurationService configuration,
        ApplicationCoordinator coordinator,
        OwnerGuardService guard,
        OwnerGatePrompt gate,
        ILocalizer localizer)
    {
        _configuration = configuration;
        _coordinator = coordinator;
        _guard = guard;
        _gate = gate;
        _localizer = localizer;

        // Each option's label is looked up under a key built from the enum member's name, such as
        // "Security.Profile.Custom".
        Profiles = Enum.GetValues<SecurityProfile>()
            .Select(profile => new SecurityProfileOption(profile, localizer[$"Security.Profile.{profile}"]))
            .ToArray();
        GuardModes = Enum.GetValues<OwnerVerificationMode>()
            .Select(mode => new GuardModeOption(mode, localizer[$"Security.GuardMode.{mode}"]))
            .ToArray();

        // Guard mutations made elsewhere must refresh the panel.
        _guard.Changed += (_, _) => Dispatch(LoadGuard);

        // Policy fields load before guard fields; Activate repeats both so each call re-reads
        // stored state over any unsaved edits.
        Load();
        LoadGuard();
    }

    public IReadOnlyList<SecurityProfileOption> Profiles { get; private set; } = Array.Empty<SecurityProfileOption>();
    public IReadOnlyList<GuardModeOption> GuardModes { get; private set; } = Array.Empty<GuardModeOption>();

    public ILocalizer L => _localizer;

    /// <summary>
    /// Maps the option objects shown in the view to the Profile enum. The getter returns null if no
    /// option matches, and a null assignment leaves Profile unchanged.
    /// </summary>
    public SecurityProfileOption? SelectedProfile
    {
        get => Profiles.FirstOrDefault(option => option.Value == Profile);
        set { if (value is not null) Profile = value.Value; }
    }

    public GuardModeOption? SelectedGuardMode
    {
        get => GuardModes.FirstOrDefault(option => option.Value == GuardMode);
        set { if (value is not null) GuardMode = value.Value; }
    }

    public void Activate()
    {
        Load();
        LoadGuard();
    }

    [RelayCommand]
    private void Save()
    {
        // A refused demand discards unsaved edits by reloading from the stored configuration.
        if (!_gate.Demand(ProtectedAction.ChangeSecuritySettings))
        {
            Load();
            return;
        }

        // The update lambda works from these locals, so the values are fixed at this point rather
        // than read from the properties inside the callback.
        var selectedProfile = Profile;
        var absenceSeconds = AbsenceGraceSeconds;
        var strictPrivacy = StrictPrivacyMode;
        var allowMultiple = AllowMultipleAuthorizedUsers;
        var authorizedSimilarity = AuthorizedSimilarity;
        var liveConfidence = LiveConfidence;
        var spoofConfidence = SpoofConfidence;
        var gestureEnabled = GestureGraceEnabled;
        // Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
        var gestureMax = (int)Math.Round(GestureMaxGraceMinutes);

        var violations = _configuration.Update(current =>
        {
            // Custom keeps the stored policy as its base, so policy fields not on this panel
            // survive. Any other profile starts from its preset, replacing those fields.
            var policyBase = selectedProfile == SecurityProfile.Custom
                ? current.Policy
                : SecurityPolicy.ForProfile(selectedProfile);

            return current with
            {
                Profile = selectedProfile,
                Policy = policyBase with
                {
                    AbsenceGracePeriod = TimeSpan.FromSeconds(absenceSeconds),
                    AuthorizationLifetime = TimeSpan.FromSeconds(Math.Max(
                        policyBase.AuthorizationLifetime.TotalSeconds, absenceSeconds + 1)),
                    StrictPrivacyMode = strictPrivacy,
                    AllowMultipleAuthorizedUsers = allowMultiple
                },
                Thresholds = current.Thresholds with
                {
                    AuthorizedSimilarity = authorizedSimilarity,
                    LiveConfidence = liveConfidence,
                    SpoofConfidence = spoofConfidence
                },
                GestureGraceEnabled = gestureEnabled,
                GestureMaxGraceMinutes = gestureMax
            };
        });

        // When Update reports any violation, the user is warned and Load restores the panel from
        // the stored configuration.
        if (violations.Count > 0)
        {
            StatusMessage = _localizer["Security.InvalidValues"];
            System.Windows.MessageBox.Show(StatusMessage, _localizer["Common.Warning"],
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Load();
            return;
        }

        StatusMessage = _localizer["Security.Saved"];
    }

    [RelayCommand]
    private void ToggleAdvanced() => AdvancedVisible = !AdvancedVisible;

    [RelayCommand]
    private void SaveGuard()
    {
        // Weakening or relaxing the owner requirement is a protected change, so
        // it is confirmed before it takes effect.
        if (!_gate.Demand(ProtectedAction.ChangeOwnerGuard))
        {
            LoadGuard();
            return;
        }

        var mode = GuardMode;
        var fallback = GuardAllowCameraFallback;
        // Only Mode and the camera fallback flag are replaced; every other field of the current
        // settings record is carried over.
        _guard.UpdateSettings(_guard.Settings with
        {
            Mode = mode,
            AllowPassphraseFallbackWhenCameraUnavailable = fallback
        });
        // LoadGuard does not touch GuardStatusMessage, so this message survives the refresh below.
        GuardStatusMessage = _localizer["Security.GuardSaved"];
        LoadGuard();
    }

    /// <summary>
    /// Sets or replaces the owner passphrase after the owner has been verified.
    /// </summary>
    [RelayCommand]
    private void SetPassphrase()
    {
        // No reload on refusal, because this command edits no panel fields.
        if (!_gate.Demand(ProtectedAction.ChangeOwnerGuard))
        {
            return;
        }

        // The dialog is owned by the active window, or by none if no window is active; a null
        // result returns without changing anything.
        var passphrase = OwnerPassphraseDialog.Prompt(ActiveWindow(), _localizer);
        if (passphrase is null)
        {
            return;
        }

        _guard.SetPassphrase(passphrase);
        GuardStatusMessage = _localizer["Security.PassphraseSaved"];
        LoadGuard();
    }

    [RelayCommand]
    private void RemovePassphrase()
    {
        // Checked before the gate, so the owner is not asked to verify when there is nothing to
        // remove.
        if (!GuardHasPassphrase)
        {
            return;
        }

        if (!_gate.Demand(ProtectedAction.ChangeOwnerGuard))
        {
            return;
        }

        _guard.RemovePassphrase();
        GuardStatusMessage = _localizer["Security.PassphraseRemoved"];
        LoadGuard();
    }

    private void Load()
    {
        var configuration = _configuration.Current;
        // Profile must be assigned first. Its change handler writes preset values into the policy
        // fields, and the assignments below then replace them with the stored values.
        Profile = configuration.Profile;
        // Policy times round to one decimal place and thresholds to three, so values from the file
        // display compactly.
        AbsenceGraceSeconds = Math.Round(configuration.Policy.AbsenceGracePeriod.TotalSeconds, 1);
        AbsenceExplanation = _localizer.Format("Security.AbsenceGraceExplanation", AbsenceGraceSeconds);
        StrictPrivacyMode = configuration.Policy.StrictPrivacyMode;
        AllowMultipleAuthorizedUsers = configuration.Policy.AllowMultipleAuthorizedUsers;
        AuthorizedSimilarity = Math.Round(configuration.Thresholds.AuthorizedSimilarity, 3);
        LiveConfidence = Math.Round(configuration.Thresholds.LiveConfidence, 3);
        SpoofConfidence = Math.Round(configuration.Thresholds.SpoofConfidence, 3);
        GestureGraceEnabled = configuration.GestureGraceEnabled;
        GestureMaxGraceMinutes = configuration.GestureMaxGraceMinutes;
    }

    private void LoadGuard()
    {
        // The guard section is hidden when no owner exists.
        GuardVisible = _guard.OwnerExists;
        GuardMode = _guard.Settings.Mode;
        GuardAllowCameraFallback = _guard.Settings.AllowPassphraseFallbackWhenCameraUnavailable;
        GuardHasPassphrase = _guard.HasPassphrase;
        PassphraseButtonLabel = GuardHasPassphrase
            ? _localizer["Security.ChangePassphrase"]
            : _localizer["Security.SetPassphrase"];

        // The status text checks a missing owner first, then tampering, and only then reports the
        // active state. That state is labelled from EffectiveMode, not from the Mode setting.
        GuardStatusText = !_guard.OwnerExists
            ? _localizer["Security.GuardNoOwner"]
            : _guard.WasTampered
                ? _localizer["Security.GuardStatusTampered"]
                : _localizer.Format("Security.GuardStatusActive", _localizer[$"Security.GuardMode.{_guard.EffectiveMode}"]);
    }

    /// <summary>
    /// Runs the action at once on the UI thread, otherwise queues it there with BeginInvoke.
    /// Without a running Application the action is dropped.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var application = WpfApplication.Current;
        if (application is null)
        {
            return;
        }

        if (application.Dispatcher.CheckAccess()) action();
        else application.Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Returns the first window whose IsActive is true, or null.
    /// </summary>
    private static Window? ActiveWindow()
        => WpfApplication.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);

    partial void OnProfileChanged(SecurityProfile value)
    {
        // Keeps the view's selected option in step when Profile changes from code, such as during
        // Load.
        OnPropertyChanged(nameof(SelectedProfile));
        if (value == SecurityProfile.Custom) return;
        var preset = SecurityPolicy.ForProfile(value);
        // Presets reset only the absence grace and the two privacy flags; thresholds and gesture
        // settings keep their current values. This assignment also refreshes the absence
        // explanation through its change handler.
        AbsenceGraceSeconds = preset.AbsenceGracePeriod.TotalSeconds;
        StrictPrivacyMode = preset.StrictPrivacyMode;
        AllowMultipleAuthorizedUsers = preset.AllowMultipleAuthorizedUsers;
    }

    partial void OnAbsenceGraceSecondsChanged(double value)
    {
        // Rebuilds the explanation from the new value on every change, so the text follows the
        // field while it is edited.
        AbsenceExplanation = _localizer.Format("Security.AbsenceGraceExplanation", value);
    }

    partial void OnGuardModeChanged(OwnerVerificationMode value)
    {
        // Raised so a binding to SelectedGuardMode updates when GuardMode is set from LoadGuard.
        OnPropertyChanged(nameof(SelectedGuardMode));
    }
}
