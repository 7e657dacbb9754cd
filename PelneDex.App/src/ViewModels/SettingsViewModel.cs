/*
 * Backs the settings page: it copies three preferences from the configuration service into
 * bindable properties, writes them back through Save, clears the stored security events and opens
 * the application's data folder. Save and ClearEvents first pass the owner gate for
 * ChangeSystemSettings. Load runs at construction and on each Activate, so the page starts from
 * the stored configuration rather than from unsaved edits.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.Core.Storage;
using PelneDex.App.Views;
using PelneDex.Core.Configuration;
using PelneDex.Core.Security;
using PelneDex.Core.Security.OwnerGuard;
using PelneDex.Infrastructure;

namespace PelneDex.App.ViewModels;

/// <summary>Holds application preferences only.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ConfigurationService _configuration;
    private readonly ApplicationCoordinator _coordinator;
    private readonly ISecurityEventRepository _events;
    private readonly ApplicationPaths _paths;
    private readonly OwnerGatePrompt _gate;
    private readonly ILocalizer _localizer;

    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _diagnosticsEnabled;
    [ObservableProperty] private int _eventRetentionDays;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public SettingsViewModel(
        ConfigurationService configuration,
        ApplicationCoordinator coordinator,
        ISecurityEventRepository events,
        ApplicationPaths paths,
        OwnerGatePrompt gate,
        ILocalizer localizer)
    {
        _configuration = configuration;
        _coordinator = coordinator;
        _events = events;
        _paths = paths;
        _gate = gate;
        _localizer = localizer;
        Load();
    }

    public ILocalizer L => _localizer;

    /// <summary>Loads preferences when the settings section becomes current.</summary>
    public void Activate() => Load();

    [RelayCommand]
    private void Save()
    {
        // When the gate refuses, Load discards the unsaved edits so the controls show the stored
        // values again.
        if (!_gate.Demand(ProtectedAction.ChangeSystemSettings))
        {
            Load();
            return;
        }

        // The bound values are read into locals before Update, so the record expression works from
        // a fixed snapshot instead of reading the properties from inside the callback.
        var startWithWindows = StartWithWindows;
        var diagnostics = DiagnosticsEnabled;
        var retention = EventRetentionDays;
        var warnings = _configuration.Update(current => current with
        {
            StartWithWindows = startWithWindows,
            Logging = current.Logging with
            {
                DiagnosticsEnabled = diagnostics,
                EventRetentionDays = retention
            }
        });
        // Any warning from Update is reported as invalid values, and the page reloads from the
        // current configuration without synchronising startup.
        if (warnings.Count > 0)
        {
            StatusMessage = _localizer["Security.InvalidValues"];
            Load();
            return;
        }
        // The coordinator applies the startup choice only after the configuration update produced
        // no warnings.
        _coordinator.SynchroniseStartup();
        StatusMessage = _localizer["Security.Saved"];
    }

    [RelayCommand]
    private void ClearEvents()
    {
        if (!_gate.Demand(ProtectedAction.ChangeSystemSettings))
        {
            return;
        }
        // The cancel label is passed before the accept label, and a true result returns early, so
        // DeleteAll runs only when AskPrimary returns false.
        if (ConfirmDialog.AskPrimary(
            ActiveWindow(),
            _localizer["Events.ConfirmTitle"],
            _localizer["Events.ConfirmMessage"],
            _localizer["Events.ConfirmCancel"],
            _localizer["Events.ConfirmAccept"]))
        {
            return;
        }
        _events.DeleteAll();
        StatusMessage = _localizer["Security.Saved"];
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        // UseShellExecute lets the shell open the directory path, which cannot be started as a
        // program directly; no gate is demanded here.
        Process.Start(new ProcessStartInfo
        {
            FileName = _paths.RootDirectory,
            UseShellExecute = true
        });
    }

    private void Load()
    {
        StartWithWindows = _configuration.Current.StartWithWindows;
        DiagnosticsEnabled = _configuration.Current.Logging.DiagnosticsEnabled;
        EventRetentionDays = _configuration.Current.Logging.EventRetentionDays;
    }

    /// <summary>
    /// Returns null when no WPF application exists or no window is active, and that null is what
    /// the dialog is given as its owner.
    /// </summary>
    private static Window? ActiveWindow()
    {
        var application = Application.Current;
        if (application is null)
        {
            return null;
        }
        return application.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
    }
}
