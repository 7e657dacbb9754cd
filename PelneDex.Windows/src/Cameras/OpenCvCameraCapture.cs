using System.Threading;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using PelneDex.Core.Platform;
using PelneDex.Core.Vision;

namespace PelneDex.Windows.Cameras;

/// <summary>
/// The program's camera: OpenCV's DirectShow backend on the index the enumerator gives for the
/// chosen device id. One lock covers open, grab and close, so callers on several threads never
/// meet a half-open device, and the one frame buffer is reused for every grab.
/// </summary>
public sealed class OpenCvCameraCapture(
    ICameraDeviceEnumerator enumerator,
    CameraPermissionProbe permission,
    ILogger<OpenCvCameraCapture> logger) : ICameraCapture, IDisposable
{
    private readonly Lock _gate = new();
    private readonly Mat _frame = new();
    private VideoCapture? _capture;
    private CameraStatus _status = CameraStatus.NotConfigured;
    private int _frameWidth;
    private int _frameHeight;

    public CameraStatus Status
    {
        get { using var _ = _gate.EnterScope(); return _status; }
    }

    public int FrameWidth
    {
        get { using var _ = _gate.EnterScope(); return _frameWidth; }
    }

    public int FrameHeight
    {
        get { using var _ = _gate.EnterScope(); return _frameHeight; }
    }

    /// <summary>
    /// Closes any open device first. The first frame is read here: a device that opens but gives
    /// no frame is held by another program.
    /// </summary>
    public CameraOpenResult Open(string deviceId, int width, int height)
    {
        using var _ = _gate.EnterScope();
        CloseCore();
        var result = OpenCore(deviceId, width, height);
        _status = result switch
        {
            CameraOpenResult.Opened => CameraStatus.Ok,
            CameraOpenResult.NotFound => CameraStatus.Disconnected,
            CameraOpenResult.PermissionDenied => CameraStatus.PermissionDenied,
            CameraOpenResult.Busy => CameraStatus.Busy,
            _ => CameraStatus.Error
        };
        if (result != CameraOpenResult.Opened)
            logger.LogWarning("Camera {DeviceId} could not be opened: {Result}", deviceId, result);
        return result;
    }

    public bool TryGrab(out Mat frame)
    {
        using var _ = _gate.EnterScope();
        frame = _frame;
        try
        {
            if (_capture is not null && _capture.Read(_frame) && !_frame.Empty()) return true;
            if (_status == CameraStatus.Ok) _status = CameraStatus.Stalled;
        }
        catch (OpenCVException exception)
        {
            logger.LogError(exception, "Camera grab failed");
            _status = CameraStatus.Error;
        }

        return false;
    }

    public void Close()
    {
        using var _ = _gate.EnterScope();
        CloseCore();
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        CloseCore();
        _frame.Dispose();
    }

    private CameraOpenResult OpenCore(string deviceId, int width, int height)
    {
        if (permission.IsAccessDenied()) return CameraOpenResult.PermissionDenied;
        var device = enumerator.Enumerate().FirstOrDefault(d => d.DeviceId == deviceId);
        if (device is null) return CameraOpenResult.NotFound;

        VideoCapture? capture = new();
        try
        {
            if (!capture.Open(device.Index, VideoCaptureAPIs.DSHOW)) return CameraOpenResult.Error;
            capture.Set(VideoCaptureProperties.FrameWidth, width);
            capture.Set(VideoCaptureProperties.FrameHeight, height);
            if (!capture.Read(_frame) || _frame.Empty()) return CameraOpenResult.Busy;
            (_capture, capture) = (capture, null);
        }
        catch (OpenCVException exception)
        {
            logger.LogError(exception, "Camera {DeviceId} failed while opening", deviceId);
            return CameraOpenResult.Error;
        }
        finally
        {
            // Set to null once kept, so only a device that did not open is released here.
            capture?.Dispose();
        }

        _frameWidth = _frame.Width;
        _frameHeight = _frame.Height;
        return CameraOpenResult.Opened;
    }

    /// <summary>Idempotent; a closed capture reads as not configured again, as before its first open.</summary>
    private void CloseCore()
    {
        _capture?.Dispose();
        _capture = null;
        _status = CameraStatus.NotConfigured;
        _frameWidth = 0;
        _frameHeight = 0;
    }
}
