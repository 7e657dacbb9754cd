/*
 * Small overlay pinned to the top centre of the primary screen that shows a coloured dot and a
 * short label for the current security state. Once the native window exists, extended window
 * styles make it ignore mouse input and keep it out of the taskbar. Each monitoring snapshot is
 * moved to the UI thread and passed to Apply, which picks the text and colour and then re-centres
 * the window. DetachAndClose unsubscribes from the monitoring service before closing, so no
 * further snapshots reach the window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.Core.Security;
using PelneDex.Infrastructure.Persistence;

namespace PelneDex.App.Views;

public partial class StatusNotchWindow : Window
{
    private const int GWL_EXSTYLE = -20;

    /// <summary>
    /// WS_EX_TRANSPARENT together with WS_EX_LAYERED lets clicks fall through to windows
    /// underneath; WS_EX_TOOLWINDOW keeps the window off the taskbar and out of Alt+Tab.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x00000020;

    private const int WS_EX_LAYERED = 0x00080000;

    private const int WS_EX_TOOLWINDOW = 0x00000080;

    private readonly MonitoringService _monitoring;

    private readonly ApplicationHealth _health;

    private readonly CachedAuthorizationDirectory _directory;

    private readonly ILocalizer _localizer;

    public StatusNotchWindow(
        MonitoringService monitoring,
        ApplicationHealth health,
        CachedAuthorizationDirectory directory,
        ILocalizer localizer)
    {
        _monitoring = monitoring;
        _health = health;
        _directory = directory;
        _localizer = localizer;

        InitializeComponent();

        // The styles can only be changed once the native handle exists, which is why this waits
        // for SourceInitialized rather than running in the constructor.
        SourceInitialized += (_, _) => MakeClickThrough();
        // ActualWidth is only meaningful after layout, so the first centring waits for Loaded.
        Loaded += (_, _) => PositionTop();

        _monitoring.SnapshotUpdated += OnSnapshotUpdated;
        // The initial display uses the current state with no grace period and no recognized user,
        // so Protected shows the generic label until a snapshot arrives.
        Apply(_monitoring.State, SecurityReason.None, graceActive: false, recognizedUserId: null, graceFingers: 0);
    }

    public void DetachAndClose()
    {
        _monitoring.SnapshotUpdated -= OnSnapshotUpdated;
        Close();
    }

    private void OnSnapshotUpdated(object? sender, MonitoringSnapshot snapshot) =>
        Dispatcher.BeginInvoke(() => Apply(
            snapshot.State,
            snapshot.Reason,
            snapshot.GraceActive,
            snapshot.RecognizedUserId,
            snapshot.GraceFingerCount));

    private void Apply(
        SecurityState state,
        SecurityReason reason,
        bool graceActive,
        Guid? recognizedUserId,
        int graceFingers)
    {
        var (text, color) = Describe(state, graceActive, recognizedUserId, graceFingers);
        StatusLabel.Text = text;

        var accent = new SolidColorBrush(color);
        // A frozen brush is immutable and needs no change tracking.
        accent.Freeze();
        Dot.Fill = accent;
        DotGlow.Color = color;

        // The label text can change the window's width, so the window is centred again after every
        // update.
        PositionTop();
    }

    private (string Text, Color Color) Describe(
        SecurityState state,
        bool graceActive,
        Guid? recognizedUserId,
        int graceFingers)
    {
        var green = Color.FromRgb(0x22, 0xC5, 0x5E);

        var amber = Color.FromRgb(0xFB, 0xBF, 0x24);

        var red = Color.FromRgb(0xF8, 0x71, 0x71);

        var muted = Color.FromRgb(0x9A, 0xA0, 0xA6);

        var blue = Color.FromRgb(0x60, 0xA5, 0xFA);

        // An active grace period takes priority over any security state and shows the finger count
        // in blue, for example "Notch.Grace" formatted with 2.
        if (graceActive)
        {
            return (_localizer.Format("Notch.Grace", graceFingers), blue);
        }

        // Protected shows the recognized user's display name only when the id is present and found
        // in the directory; otherwise it shows the generic recognized label. Any state not listed
        // falls through to the muted inactive label.
        return state switch
        {
            SecurityState.Protected => (
                recognizedUserId is { } id && _directory.Find(id) is { } user
                    ? user.DisplayName
                    : _localizer["Notch.Recognized"],
                green),

            SecurityState.UnknownPersonDetected => (_localizer["Notch.Unknown"], red),

            SecurityState.SpoofSuspected => (_localizer["Notch.Spoof"], red),

            SecurityState.PresenceGracePeriod => (_localizer["Notch.Waiting"], amber),

            SecurityState.RecognitionUncertain => (_localizer["Notch.Checking"], amber),

            SecurityState.StartingMonitoring or SecurityState.RecoveringAfterUnlock => (_localizer["Notch.Starting"], amber),

            SecurityState.CameraUnavailable => (_localizer["Notch.NoCamera"], amber),

            SecurityState.WorkstationLocked or SecurityState.LockRequested => (_localizer["Notch.Locked"], muted),

            SecurityState.Suspended => (_localizer["Notch.Suspended"], muted),

            SecurityState.Error => (_localizer["Notch.Error"], red),

            _ => (_localizer["Notch.Inactive"], muted),
        };
    }

    private void PositionTop()
    {
        double screenWidth = SystemParameters.PrimaryScreenWidth;
        // For example, on a 1920-pixel-wide screen a 300-pixel window gets Left = 810; a window
        // wider than the screen is clamped to 0.
        Left = Math.Max(0, (screenWidth - ActualWidth) / 2);
        Top = 0;
    }

    private void MakeClickThrough()
    {
        nint handle = new WindowInteropHelper(this).Handle;
        // The new flags are OR-ed into the existing extended style so that styles WPF already set
        // are kept.
        int ex = GetWindowLong(handle, GWL_EXSTYLE);
        _ = SetWindowLong(handle, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int newStyle);
}
