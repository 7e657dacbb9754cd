/*
 * Runs the camera page: it lists capture devices, saves the chosen device to configuration and
 * runs a test preview. Refresh fills Devices and selects the configured device, or else the first
 * one. TestCamera switches the preview on or off. It opens the capture and starts a 120 ms
 * dispatcher timer, and each tick grabs a frame, shows it as a bitmap and runs face analysis on
 * every third frame. Starting a preview and saving a new device are both refused while the
 * monitoring service reports it is running. StopPreview is called by Deactivate, by grab failures
 * and by device changes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using PelneDex.App.Localization;
using PelneDex.App.Services;
using PelneDex.Core.Platform;
using PelneDex.Windows.Cameras;
using OpenCvSharp;

namespace PelneDex.App.ViewModels;

public sealed partial class CameraViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// With the 120 ms timer, faces are analysed about every 360 ms.
    /// </summary>
    private const int DetectionInterval = 3;

    private readonly ICameraDeviceEnumerator _enumerator;
    private readonly ICameraCapture _capture;
    private readonly ConfigurationService _configuration;
    private readonly ApplicationCoordinator _coordinator;
    private readonly MonitoringService _monitoring;
    private readonly VisionPipelineProvider _vision;
    private readonly ILocalizer _localizer;
    private readonly StatusPresenter _presenter;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Reused buffer: each grabbed frame is copied in here before it is converted and analysed.
    /// </summary>
    private readonly Mat _frame = new();
    /// <summary>
    /// Counts preview ticks since the last start and is reset to 0 in TestCamera.
    /// </summary>
    private int _tick;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private CameraDevice? _selectedDevice;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _statusText = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private System.Windows.Media.Brush _statusBrush = System.Windows.Media.Brushes.Gray;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private System.Windows.Media.ImageSource? _preview;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _previewActive;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _cameraStateText = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _resolutionText = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _faceStateText = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isEmpty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _monitoringActive;

    public ObservableCollection<CameraDevice> Devices { get; } = new();

    public CameraViewModel(
        ICameraDeviceEnumerator enumerator,
        ICameraCapture capture,
        ConfigurationService configuration,
        ApplicationCoordinator coordinator,
        MonitoringService monitoring,
        VisionPipelineProvider vision,
        ILocalizer localizer)
    {
        _enumerator = enumerator;
        _capture = capture;
        _configuration = configuration;
        _coordinator = coordinator;
        _monitoring = monitoring;
        _vision = vision;
        _localizer = localizer;
        _presenter = new StatusPresenter(localizer);
        // A DispatcherTimer ticks on the UI thread, so PumpPreview can set bound properties
        // directly.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = System.TimeSpan.FromMilliseconds(120)
        };
        _timer.Tick += (_, _) => PumpPreview();
        Refresh();
    }

    public ILocalizer L => _localizer;

    public void Deactivate() => StopPreview();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void Refresh()
    {
        MonitoringActive = _monitoring.IsRunning;
        Devices.Clear();
        foreach (var device in _enumerator.Enumerate())
        {
            Devices.Add(device);
        }

        IsEmpty = Devices.Count == 0;
        var configured = _configuration.Current.CameraDeviceId;
        // Setting SelectedDevice runs OnSelectedDeviceChanged. If the configured id is not found,
        // the first device is picked, and it is saved to configuration unless monitoring is
        // running.
        SelectedDevice = Devices.FirstOrDefault(device => device.DeviceId == configured)
                         ?? Devices.FirstOrDefault();
        if (IsEmpty)
        {
            SetStatus(_localizer["CameraPage.NoDevices"], "DangerBrush");
        }
        else if (SelectedDevice is null)
        {
            SetStatus(_localizer["CameraPage.NotSelected"], "TertiaryForegroundBrush");
        }
        else
        {
            SetStatus(string.Empty, "TertiaryForegroundBrush");
        }

        CameraStateText = _presenter.Camera(_capture.Status);
        ResolutionText = _localizer["Common.None"];
        FaceStateText = _localizer["Common.None"];
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void TestCamera()
    {
        // A second call while the preview is running stops it, so one command both starts and
        // stops the preview.
        if (PreviewActive)
        {
            StopPreview();
            return;
        }

        var device = SelectedDevice;
        if (device is null)
        {
            SetStatus(_localizer["CameraPage.NotSelected"], "DangerBrush");
            return;
        }

        if (_monitoring.IsRunning)
        {
            SetStatus(_localizer["CameraPage.MonitoringActive"], "WarnBrush");
            return;
        }
        // The width and height are only requests, so the resolution shown afterwards comes from
        // the size the capture reports.
        var result = _capture.Open(
            device.DeviceId,
            _configuration.Current.Processing.RequestedCaptureWidth,
            _configuration.Current.Processing.RequestedCaptureHeight);
        CameraStateText = _presenter.Camera(_capture.Status);
        if (result != CameraOpenResult.Opened)
        {
            SetStatus(FailureMessage(result), "DangerBrush");
            return;
        }

        ResolutionText = $"{_capture.FrameWidth} × {_capture.FrameHeight}";
        FaceStateText = _localizer["CameraPage.FaceNotDetected"];
        SetStatus(_localizer["CameraPage.Working"], "OkBrush");
        PreviewActive = true;
        // Resetting the counter means the first analysis runs on the third frame after the preview
        // starts.
        _tick = 0;
        _timer.Start();
    }

    private void PumpPreview()
    {
        // A failed or empty grab counts as losing the camera: the open-failure status is shown and
        // the capture is closed.
        if (!_capture.TryGrab(out var grabbed) || grabbed.Empty())
        {
            CameraStateText = _presenter.Camera(_capture.Status);
            SetStatus(_localizer["CameraPage.OpenFailed"], "DangerBrush");
            StopPreview();
            return;
        }

        grabbed.CopyTo(_frame);
        Preview = CreateBitmap(_frame);
        ResolutionText = $"{_frame.Width} × {_frame.Height}";
        _tick++;
        // Trace: ticks 1 and 2 return early and tick 3 is analysed. While the models are
        // unavailable, every tick returns early and shows the unavailable text.
        if (_tick % DetectionInterval != 0 || !_vision.IsAvailable)
        {
            if (!_vision.IsAvailable)
            {
                FaceStateText = _localizer["CameraPage.ModelsUnavailable"];
            }

            return;
        }

        var faces = _vision.Pipeline.Analyze(
            _frame,
            new PelneDex.Vision.FaceAnalysisOptions(
                _configuration.Current.Thresholds,
                _configuration.Current.QualityThresholds,
                _configuration.Current.Processing.MaxTrackedFaces,
                false,
                false));
        // Only the number of faces found is used here; any count above zero counts as a detected
        // face.
        FaceStateText = faces.Count > 0
            ? _localizer["CameraPage.FaceDetected"]
            : _localizer["CameraPage.FaceNotDetected"];
    }

    private void StopPreview()
    {
        // Repeated calls do nothing, so every stop path can call this without checking first.
        if (!PreviewActive)
        {
            return;
        }

        _timer.Stop();
        _capture.Close();
        PreviewActive = false;
        Preview = null;
        CameraStateText = _presenter.Camera(_capture.Status);
        FaceStateText = _localizer["Common.None"];
    }

    /// <summary>
    /// NotFound reuses the no-devices text, and every other result that is not Opened falls back to
    /// the generic open-failure text.
    /// </summary>
    private string FailureMessage(CameraOpenResult result) => result switch
    {
        CameraOpenResult.PermissionDenied => _localizer["CameraPage.PermissionDenied"],
        CameraOpenResult.Busy => _localizer["CameraPage.Busy"],
        CameraOpenResult.NotFound => _localizer["CameraPage.NoDevices"],
        _ => _localizer["CameraPage.OpenFailed"]
    };

    private void SetStatus(string text, string accentKey)
    {
        StatusText = text;
        // Looks up the brush by resource key and falls back to gray if there is no application,
        // the key is not found or the resource is not a Brush.
        StatusBrush = System.Windows.Application.Current?.TryFindResource(accentKey)
            as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }

    /// <summary>
    /// Copies stride × height bytes out of the native Mat and reads them as Bgr24, so the frame
    /// must be 8-bit, 3-channel BGR. Step can include row padding, which is why it is used instead
    /// of width × 3. Example: 640 × 480 with a step of 1920 gives 921,600 bytes. Freezing makes the
    /// bitmap immutable.
    /// </summary>
    private static System.Windows.Media.ImageSource CreateBitmap(Mat frame)
    {
        var stride = (int)frame.Step();
        var bytes = new byte[stride * frame.Height];
        System.Runtime.InteropServices.Marshal.Copy(frame.Data, bytes, 0, bytes.Length);
        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
            frame.Width,
            frame.Height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgr24,
            null,
            bytes,
            stride);
        bitmap.Freeze();
        return bitmap;
    }

    partial void OnSelectedDeviceChanged(CameraDevice? value)
    {
        // A null value, or a device already in configuration (for example when Refresh reselects
        // it), leaves the configuration untouched.
        if (value is null || value.DeviceId == _configuration.Current.CameraDeviceId)
        {
            return;
        }

        // While monitoring runs, the configuration keeps the previous device even though the list
        // shows the new one.
        if (_monitoring.IsRunning)
        {
            SetStatus(_localizer["CameraPage.MonitoringActive"], "WarnBrush");
            return;
        }

        // The preview of the old device is closed before the new id and display name are saved and
        // the coordinator rechecks readiness.
        StopPreview();
        _configuration.Update(current => current with
        {
            CameraDeviceId = value.DeviceId,
            CameraDisplayName = value.DisplayName
        });
        _coordinator.RefreshReadiness();
    }
}
