/*
 * Main application window: it shows a localized protection status in its custom title bar and
 * labels the navigation buttons through the localizer. The status text is worked out again from
 * three inputs: the monitoring state, the current health issues and whether monitoring is running.
 * This happens once at construction, on every monitoring snapshot and on every health change. Both
 * event callbacks queue the update on the window's dispatcher, so the events may be raised from
 * any thread. Closing the window only hides it, so its event subscriptions stay in place.
 */
using System.ComponentModel;
using System.Windows;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.App.ViewModels;
using PelneDex.Core.Security;

namespace PelneDex.App.Views;

public partial class ShellWindow : Window
{
    private readonly StatusPresenter _presenter;

    private readonly MonitoringService _monitoring;

    private readonly ApplicationHealth _health;

    public ShellWindow(
        ShellViewModel viewModel,
        MonitoringService monitoring,
        ApplicationHealth health,
        ILocalizer localizer)
    {
        // The presenter is created here, before the first UpdateStatusText call below uses it.
        _presenter = new StatusPresenter(localizer);
        _monitoring = monitoring;
        _health = health;

        InitializeComponent();
        DataContext = viewModel;

        Title = localizer["App.Title"];
        Icon = BrandAssets.Mark;
        TitleBarLogo.Source = BrandAssets.Mark;
        UpdateStatusText(monitoring.State);

        // Health changes carry no state, so the handler reads the monitoring service's current
        // state rather than a snapshot value.
        _health.Changed += (_, _) => Dispatcher.BeginInvoke(() => UpdateStatusText(_monitoring.State));

        NavDashboard.Content = localizer["Nav.Dashboard"];
        NavUsers.Content = localizer["Nav.Users"];
        NavSecurity.Content = localizer["Nav.Security"];
        NavCamera.Content = localizer["Nav.Camera"];
        NavEvents.Content = localizer["Nav.Events"];
        NavSettings.Content = localizer["Nav.Settings"];
        NavAbout.Content = localizer["Nav.About"];

        ChromeBehavior.Attach(this, TitleBar, MaximizeButton);

        monitoring.SnapshotUpdated += OnSnapshotUpdated;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling the close and hiding keeps this instance alive; the tray's open action shows
        // and activates it again.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    private void OnSnapshotUpdated(object? sender, MonitoringSnapshot snapshot) =>
        Dispatcher.BeginInvoke(() => UpdateStatusText(snapshot.State));

    /// <summary>
    /// Status depends on state, health issues and IsRunning together, so a health change alone can
    /// change the text while the state stays the same.
    /// </summary>
    private void UpdateStatusText(SecurityState state) =>
        TitleBarStatus.Text = _presenter.Protection(ProtectionStatusEvaluator.Evaluate(
            state, _health.Issues, _monitoring.IsRunning));

    private void OnMinimize(object sender, RoutedEventArgs e) => ChromeBehavior.Minimize(this);

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
