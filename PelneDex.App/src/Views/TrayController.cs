/*
 * Owns the notification-area icon and its context menu, which has open, a disabled status line, a
 * pause/resume toggle and exit. Attach must be called to create the icon and subscribe to
 * monitoring snapshots; Dispose unsubscribes and removes the icon, and it can be called more than
 * once. Each snapshot may swap the badge icon, and it refreshes the tooltip and menu text.
 * Stopping protection and exiting both go through the owner gate first. UI work is run on the WPF
 * dispatcher, either inline when already on that thread or queued.
 */
using System.Windows;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.App.ViewModels;
using PelneDex.Core.Security;
using PelneDex.Core.Security.OwnerGuard;
using Forms = System.Windows.Forms;

namespace PelneDex.App.Views;

public sealed class TrayController : IDisposable
{
    private readonly MonitoringService _monitoring;

    private readonly ApplicationCoordinator _coordinator;

    private readonly ApplicationHealth _health;

    private readonly OwnerGatePrompt _gate;

    private readonly ILocalizer _localizer;

    private readonly StatusPresenter _presenter;

    private readonly IServiceProvider _services;

    private Forms.NotifyIcon? _icon;

    private Forms.ToolStripMenuItem? _statusItem;

    private Forms.ToolStripMenuItem? _toggleItem;

    /// <summary>
    /// This starts as Inactive to match the icon Attach creates, so the first snapshot swaps the
    /// icon only if its category differs.
    /// </summary>
    private TrayIndicator _currentIndicator = TrayIndicator.Inactive;

    private bool _disposed;

    public TrayController(
        MonitoringService monitoring,
        ApplicationCoordinator coordinator,
        ApplicationHealth health,
        OwnerGatePrompt gate,
        ILocalizer localizer,
        IServiceProvider services)
    {
        _monitoring = monitoring;
        _coordinator = coordinator;
        _health = health;
        _gate = gate;
        _localizer = localizer;
        _presenter = new StatusPresenter(localizer);
        _services = services;
    }

    public void Attach()
    {
        var menu = new Forms.ContextMenuStrip();

        var openItem = new Forms.ToolStripMenuItem(_localizer["Tray.Open"]);
        openItem.Click += (_, _) => ShowShell();

        // The status item is disabled so it acts as a read-only line of text.
        _statusItem = new Forms.ToolStripMenuItem(StatusText(_monitoring.State)) { Enabled = false };

        // This initial label is replaced by UpdateMenu at the end of Attach, once IsRunning is
        // known.
        _toggleItem = new Forms.ToolStripMenuItem(_localizer["Tray.Resume"]);
        _toggleItem.Click += (_, _) => ToggleProtection();

        var exitItem = new Forms.ToolStripMenuItem(_localizer["Tray.Exit"]);
        exitItem.Click += (_, _) => RequestExit();

        menu.Items.Add(openItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(_statusItem);
        menu.Items.Add(_toggleItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(exitItem);

        _icon = new Forms.NotifyIcon
        {
            Icon = TrayIconFactory.Create(TrayIndicator.Inactive),
            Text = _localizer["App.ShortTitle"],
            Visible = true,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => ShowShell();

        _monitoring.SnapshotUpdated += OnSnapshotUpdated;
        UpdateMenu();
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the icon is never disposed twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _monitoring.SnapshotUpdated -= OnSnapshotUpdated;

        if (_icon is not null)
        {
            // The icon is hidden before disposal so it leaves the notification area before its
            // resources are released.
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }
    }

    private void OnSnapshotUpdated(object? sender, MonitoringSnapshot snapshot)
    {
        Dispatch(() =>
        {
            var indicator = TrayIconFactory.IndicatorFor(snapshot.State);

            // Icons are swapped only when the category changes; UnknownPersonDetected followed by
            // CameraUnavailable both map to Threat, so the icon stays the same.
            if (_icon is not null && indicator != _currentIndicator)
            {
                _currentIndicator = indicator;
                _icon.Icon = TrayIconFactory.Create(indicator);
            }

            if (_icon is not null)
            {
                _icon.Text = _localizer["App.ShortTitle"] + " — " + StatusText(snapshot.State);
            }

            UpdateMenu(snapshot);
        });
    }

    private string StatusText(SecurityState state) =>
        _presenter.Protection(ProtectionStatusEvaluator.Evaluate(state, _health.Issues, _monitoring.IsRunning));

    private void UpdateMenu(MonitoringSnapshot? snapshot = null)
    {
        if (_statusItem is not null)
        {
            // The snapshot's state is used when one is given; calls without a snapshot fall back
            // to the service's current state.
            _statusItem.Text = StatusText(snapshot?.State ?? _monitoring.State);
        }

        if (_toggleItem is not null)
        {
            _toggleItem.Text = _monitoring.IsRunning ? _localizer["Tray.Pause"] : _localizer["Tray.Resume"];
        }
    }

    private void ToggleProtection()
    {
        // Only stopping needs owner approval; starting does not. On refusal the menu is refreshed
        // and protection keeps running.
        if (_monitoring.IsRunning)
        {
            if (!_gate.Demand(ProtectedAction.StopProtection))
            {
                UpdateMenu();
                return;
            }

            _coordinator.StopProtection();
        }
        else
        {
            _coordinator.TryStartProtection();
        }

        // The refresh reads IsRunning afterwards, so if the start attempt failed the label still
        // shows Resume.
        UpdateMenu();
    }

    private void ShowShell()
    {
        Dispatch(() =>
        {
            var shell = (ShellWindow)_services.GetService(typeof(ShellWindow))!;
            shell.Show();
            // Resetting WindowState brings the shell back from minimized before it is activated.
            shell.WindowState = WindowState.Normal;
            shell.Activate();
        });
    }

    private void RequestExit()
    {
        Dispatch(() =>
        {
            // IsActive is read before Demand, so the confirmation dialog appears only when the
            // gate was not already active before this request.
            bool wasAlreadyActive = _gate.IsActive;

            if (!_gate.Demand(ProtectedAction.ExitApplication))
            {
                return;
            }

            if (!wasAlreadyActive)
            {
                var owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive);

                // A true result from AskPrimary cancels the exit; only the other choice reaches
                // Shutdown.
                if (ConfirmDialog.AskPrimary(owner, _localizer["Tray.ExitConfirmTitle"],
                        _localizer["Tray.ExitConfirm"],
                        _localizer["Tray.ExitContinue"],
                        _localizer["Tray.ExitAccept"]))
                {
                    return;
                }
            }

            System.Windows.Application.Current?.Shutdown();
        });
    }

    private static void Dispatch(Action action)
    {
        var app = System.Windows.Application.Current;
        
        // Without a current WPF application the action is dropped silently.
        if (app is null)
        {
            return;
        }

        if (app.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            app.Dispatcher.BeginInvoke(action);
        }
    }
}
