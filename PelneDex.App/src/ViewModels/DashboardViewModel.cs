/*
 * Keeps the WPF dashboard in step with the monitoring service, application health and
 * configuration, turning each into bindable text, brushes and flags. Snapshot events and change
 * notifications arrive through Dispatch, so every property write runs on the UI thread. Apply
 * copies a full snapshot, while RefreshShellState rebuilds status, notice, primary action and
 * preview flags from current service state and resets the snapshot fields when monitoring is
 * stopped. The primary command carries out whichever action UpdatePrimaryAction last chose, then
 * refreshes the shell and the last-event line.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.Core.Security;
using PelneDex.Core.Storage;
using PelneDex.Infrastructure.Persistence;
using System.Windows;

namespace PelneDex.App.ViewModels;

public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly MonitoringService _monitoring;
    private readonly ApplicationCoordinator _coordinator;
    private readonly ApplicationHealth _health;
    private readonly CachedAuthorizationDirectory _directory;
    private readonly ISecurityEventRepository _events;
    private readonly ConfigurationService _configuration;
    private readonly NavigationService _navigation;
    private readonly EnrollmentWindowLauncher _launcher;
    private readonly OwnerGatePrompt _gate;
    private readonly ILocalizer _localizer;
    private readonly StatusPresenter _presenter;
    /// <summary>
    /// Set only by UpdatePrimaryAction and read by PrimaryAction, so the command always acts on the
    /// kind that the shown label was built from.
    /// </summary>
    private PrimaryActionKind _primaryAction;

    public DashboardViewModel(
        MonitoringService monitoring,
        ApplicationCoordinator coordinator,
        ApplicationHealth health,
        CachedAuthorizationDirectory directory,
        ISecurityEventRepository events,
        ConfigurationService configuration,
        NavigationService navigation,
        EnrollmentWindowLauncher launcher,
        OwnerGatePrompt gate,
        ILocalizer localizer)
    {
        _monitoring = monitoring;
        _coordinator = coordinator;
        _health = health;
        _directory = directory;
        _events = events;
        _configuration = configuration;
        _navigation = navigation;
        _launcher = launcher;
        _gate = gate;
        _localizer = localizer;
        _presenter = new StatusPresenter(localizer);
        // Events may be raised on other threads, so handlers go through Dispatch. The defaults
        // below are set before the first refresh, which overwrites them only where its branches
        // apply.
        _monitoring.SnapshotUpdated += OnSnapshotUpdated;
        _health.Changed += (_, _) => Dispatch(RefreshShellState);
        _configuration.Changed += (_, _) => Dispatch(RefreshShellState);
        CameraText = _localizer["Camera.NotConfigured"];
        LivenessText = _localizer["Liveness.Unavailable"];
        RecognizedUserText = _localizer["Dashboard.NoUser"];
        RefreshShellState();
        RefreshLastEvent();
    }
    public ILocalizer L => _localizer;

    /// <summary>
    /// Snapshots never update LastEventText, so this is how the newest event gets re-read when the
    /// dashboard is shown again.
    /// </summary>
    public void Activate()
    {
        RefreshShellState();
        RefreshLastEvent();
    }

    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private Brush _statusBrush = Brushes.Gray;
    [ObservableProperty] private string _reasonText = string.Empty;
    [ObservableProperty] private string _cameraText = string.Empty;
    [ObservableProperty] private string _recognizedUserText = string.Empty;
    [ObservableProperty] private string _livenessText = string.Empty;
    [ObservableProperty] private int _faceCount;
    [ObservableProperty] private string _lastEventText = string.Empty;
    [ObservableProperty] private string _countdownText = string.Empty;
    [ObservableProperty] private bool _hasCountdown;
    [ObservableProperty] private string _noticeText = string.Empty;
    [ObservableProperty] private bool _hasNotice;
    [ObservableProperty] private string _primaryActionLabel = string.Empty;
    [ObservableProperty] private bool _primaryActionEnabled;
    [ObservableProperty] private bool _cameraRecoveryHalted;
    [ObservableProperty] private bool _graceActive;
    [ObservableProperty] private string _graceText = string.Empty;

    [RelayCommand]
    private void PrimaryAction()
    {
        // The switch has no default branch, so Unavailable or any other kind does nothing here but
        // still falls through to the refresh below.
        switch (_primaryAction)
        {
            case PrimaryActionKind.AddOwner:
                // Readiness is refreshed once Show returns, so the shell refresh below reads
                // health that includes any enrollment.
                _launcher.Show(null);
                _coordinator.RefreshReadiness();
                break;
            case PrimaryActionKind.SelectCamera:
                _navigation.Navigate(AppSection.Camera);
                break;
            case PrimaryActionKind.CompleteSetup:
                _navigation.Navigate(AppSection.Security);
                break;
            case PrimaryActionKind.StartProtection:
                _coordinator.TryStartProtection();
                break;
            case PrimaryActionKind.StopProtection:
                // A refused owner gate returns before stopping and before any refresh, leaving
                // protection and the displayed state untouched.
                if (!_gate.Demand(PelneDex.Core.Security.OwnerGuard.ProtectedAction.StopProtection))
                {
                    return;
                }
                _coordinator.StopProtection();
                break;
        }
        // Any executed action can change health or the running state, so the shell and last event
        // are rebuilt afterwards.
        RefreshShellState();
        RefreshLastEvent();
    }

    [RelayCommand]
    private void CancelGrace()
    {
        // The flags are cleared locally at once; the next snapshot overwrites them with whatever
        // the monitoring service reports.
        _monitoring.CancelGrace();
        GraceActive = false;
        GraceText = string.Empty;
    }

    [RelayCommand]
    private void RecoverCamera()
    {
        // As with grace, the next snapshot's Evidence.CameraRecoveryHalted replaces this local
        // value.
        _monitoring.ClearCameraRecoveryHalt();
        CameraRecoveryHalted = false;
    }

    [RelayCommand]
    private void OpenCameraPage()
    {
        _navigation.Navigate(AppSection.Camera);
    }

    [ObservableProperty] private ImageSource? _preview;
    [ObservableProperty] private bool _previewEnabled;
    [ObservableProperty] private bool _previewAvailable;
    [ObservableProperty] private bool _previewInactive;
    [ObservableProperty] private bool _previewUnavailable;

    partial void OnPreviewEnabledChanged(bool value)
    {
        // Also runs when UpdatePreviewState forces the flag off, so the monitoring service stops
        // supplying preview frames too.
        _monitoring.PreviewEnabled = value;
    }

    private void OnSnapshotUpdated(object? sender, MonitoringSnapshot snapshot)
        => Dispatch(() => Apply(snapshot));

    /// <summary>
    /// Preview is replaced only when the snapshot carries a frame; otherwise the previous image
    /// stays on screen.
    /// </summary>
    private void Apply(MonitoringSnapshot snapshot)
    {
        ApplyStatus(snapshot.State, snapshot.Reason);
        CameraText = _presenter.Camera(snapshot.CameraStatus);
        FaceCount = snapshot.FaceCount;
        LivenessText = _presenter.Liveness(snapshot.Liveness);
        CameraRecoveryHalted = snapshot.Evidence.CameraRecoveryHalted;
        GraceActive = snapshot.GraceActive;
        // Minutes and seconds are both rounded up: 125 remaining seconds gives 3 minutes and 125
        // seconds as format arguments.
        GraceText = snapshot.GraceActive
            ? _localizer.Format("Dashboard.GraceActive", snapshot.GraceFingerCount,
                Math.Ceiling(snapshot.GraceRemainingSeconds / 60.0), Math.Ceiling(snapshot.GraceRemainingSeconds))
            : string.Empty;
        Guid? userId = snapshot.RecognizedUserId;
        // A missing id or an id the directory cannot find both show the NoUser text.
        RecognizedUserText = userId.HasValue && _directory.Find(userId.Value) is { } user
            ? user.DisplayName : _localizer["Dashboard.NoUser"];
        CountdownText = BuildCountdown(snapshot);
        HasCountdown = !string.IsNullOrEmpty(CountdownText);
        if (snapshot.Preview is { } preview)
        {
            Preview = CreateBitmap(preview);
        }
        UpdatePrimaryAction();
        UpdatePreviewState();
    }

    private void RefreshShellState()
    {
        // No snapshot reason exists here, so SecurityReason.None is passed; ApplyStatus blanks the
        // reason anyway while monitoring is stopped.
        ApplyStatus(_monitoring.State, SecurityReason.None);
        UpdateNotice();
        UpdatePrimaryAction();
        UpdatePreviewState();
        if (!_monitoring.IsRunning)
        {
            // A selected device without a display name falls back to the NotConfigured text as
            // well.
            CameraText = string.IsNullOrWhiteSpace(_configuration.Current.CameraDeviceId)
                ? _localizer["Camera.NotConfigured"]
                : _configuration.Current.CameraDisplayName ?? _localizer["Camera.NotConfigured"];
            LivenessText = _localizer["Liveness.Unavailable"];
            RecognizedUserText = _localizer["Dashboard.NoUser"];
            FaceCount = 0;
            HasCountdown = false;
            GraceActive = false;
            GraceText = string.Empty;
        }
    }

    private void ApplyStatus(SecurityState state, SecurityReason reason)
    {
        var status = ProtectionStatusEvaluator.Evaluate(state, _health.Issues, _monitoring.IsRunning);
        StatusText = _presenter.Protection(status);
        // The brush is looked up by the evaluator's AccentKey; with no application, or a resource
        // that is not a Brush, gray is used.
        StatusBrush = Application.Current?.TryFindResource(status.AccentKey) as Brush ?? Brushes.Gray;
        ReasonText = _monitoring.IsRunning ? _presenter.Reason(reason) : string.Empty;
    }

    private void UpdateNotice()
    {
        var issues = _health.Issues;
        // Only one notice is shown, chosen by this priority order: with both NoOwnerEnrolled and
        // NoCameraSelected set, the setup-required notice wins.
        NoticeText = issues.HasFlag(HealthIssue.ModelIntegrityFailed)
            ? _localizer["Dashboard.NoticeModelFailure"]
            : issues.HasFlag(HealthIssue.NoOwnerEnrolled)
                ? _localizer["Dashboard.NoticeSetupRequired"]
                : issues.HasFlag(HealthIssue.NoCameraSelected)
                    ? _localizer["Dashboard.NoticeNoCamera"]
                    : issues.HasFlag(HealthIssue.ConfigurationCorrupted)
                        ? _localizer["Dashboard.NoticeConfigurationCorrupted"]
                        : issues.HasFlag(HealthIssue.TemplatesDegraded)
                            ? _localizer["Dashboard.NoticeTemplatesDegraded"]
                            : string.Empty;
        HasNotice = !string.IsNullOrEmpty(NoticeText);
    }

    private void UpdatePrimaryAction()
    {
        _primaryAction = ProtectionStatusEvaluator.EvaluatePrimaryAction(_health.Issues, _monitoring.IsRunning);
        // Unavailable maps to the CompleteSetup label through the default arm, but the button is
        // disabled below.
        PrimaryActionLabel = _primaryAction switch
        {
            PrimaryActionKind.AddOwner => _localizer["Dashboard.AddOwner"],
            PrimaryActionKind.SelectCamera => _localizer["Dashboard.SelectCamera"],
            PrimaryActionKind.CompleteSetup => _localizer["Dashboard.CompleteSetup"],
            PrimaryActionKind.StopProtection => _localizer["Dashboard.StopProtection"],
            PrimaryActionKind.StartProtection => _localizer["Dashboard.StartProtection"],
            _ => _localizer["Dashboard.CompleteSetup"]
        };
        PrimaryActionEnabled = _primaryAction != PrimaryActionKind.Unavailable;
    }

    private void UpdatePreviewState()
    {
        var cameraSelected = !string.IsNullOrWhiteSpace(_configuration.Current.CameraDeviceId);
        var running = _monitoring.IsRunning;
        // The three flags are mutually exclusive, and exactly one of them is true for any
        // combination of camera selection and running state.
        PreviewUnavailable = !cameraSelected;
        PreviewInactive = cameraSelected && !running;
        PreviewAvailable = cameraSelected && running;
        // Turning PreviewEnabled off also fires OnPreviewEnabledChanged, and the stale image is
        // dropped so it is not shown again later.
        if (!PreviewAvailable && PreviewEnabled)
        {
            PreviewEnabled = false;
            Preview = null;
        }
    }

    private string BuildCountdown(MonitoringSnapshot snapshot)
    {
        // A countdown exists only in the presence grace state and only once NoFaceSince is
        // recorded.
        if (snapshot.State != SecurityState.PresenceGracePeriod
            || snapshot.Evidence.NoFaceSince is not { } since)
        {
            return string.Empty;
        }
        // Example: no face since 10:00:00, a 30 second grace period and a 10:00:12 snapshot leave
        // 18 seconds; zero or less hides the countdown.
        var remaining = (since + _configuration.Current.Policy.AbsenceGracePeriod - snapshot.Timestamp).TotalSeconds;
        return remaining > 0 ? _localizer.Format("Dashboard.GraceRemaining", remaining) : string.Empty;
    }

    private void RefreshLastEvent()
    {
        // Only the first result is used; an empty result shows the NoEvent text.
        var lastEvent = _events.Query(new SecurityEventQuery(null, null, null, 1, 0)).FirstOrDefault();
        LastEventText = lastEvent is null
            ? _localizer["Dashboard.NoEvent"]
            : $"{lastEvent.Timestamp.ToLocalTime():dd.MM.yyyy HH:mm} — {_presenter.Event(lastEvent.Type)}";
    }

    private static ImageSource CreateBitmap(PelneDex.Core.Platform.PreviewFrame frame)
    {
        // The frame bytes are read as 24-bit BGR at 96 DPI using the frame's own stride, so the
        // buffer must cover Height times Stride bytes or Create throws.
        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
            frame.Width, frame.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null,
            frame.Bgr, frame.Stride);
        // Freezing makes the bitmap immutable so it can be handed to bindings regardless of the
        // thread it was built on.
        bitmap.Freeze();
        return bitmap;
    }

    private static void Dispatch(Action action)
    {
        var application = System.Windows.Application.Current;
        // With no current Application, such as during shutdown, the action is silently dropped.
        if (application is null)
        {
            return;
        }
        if (application.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // Off the UI thread the action is queued asynchronously, so the raising thread does
            // not wait for the UI update.
            application.Dispatcher.BeginInvoke(action);
        }
    }
}
