// Stand-in for the camera device (the Windows layer's OpenCvCameraCapture on DirectShow), which
// runs only on Windows. The device id is a video file or an image sequence pattern such as
// "frames/frame%03d.png", opened with OpenCV's VideoCapture; at its end the source starts over, so
// the scene stays in view. Image sequences are read file by file as they come, so a caller that
// replaces a file changes what the camera sees.
using OpenCvSharp;
using PelneDex.Core.Platform;
using PelneDex.Core.Vision;
using PelneDex.Windows.Cameras;

namespace PelneDex.Stubs;

/// <summary>Serves the frames of a file source; one lock covers open, grab and close, and one buffer is reused.</summary>
public sealed class VideoFileCamera : ICameraCapture, IDisposable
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

    /// <summary>A file keeps its own size, so the requested size is not applied. The first frame is read here.</summary>
    public CameraOpenResult Open(string deviceId, int width, int height)
    {
        using var _ = _gate.EnterScope();
        CloseCore();
        var capture = new VideoCapture();
        if (!capture.Open(deviceId, deviceId.Contains('%') ? VideoCaptureAPIs.IMAGES : VideoCaptureAPIs.ANY))
        {
            capture.Dispose();
            _status = CameraStatus.Disconnected;
            return CameraOpenResult.NotFound;
        }

        if (!capture.Read(_frame) || _frame.Empty())
        {
            capture.Dispose();
            _status = CameraStatus.Busy;
            return CameraOpenResult.Busy;
        }

        _capture = capture;
        _status = CameraStatus.Ok;
        (_frameWidth, _frameHeight) = (_frame.Width, _frame.Height);
        return CameraOpenResult.Opened;
    }

    public bool TryGrab(out Mat frame)
    {
        using var _ = _gate.EnterScope();
        frame = _frame;
        if (_capture is null) return false;
        if (_capture.FrameCount > 0 && _capture.PosFrames >= _capture.FrameCount) _capture.PosFrames = 0;
        if (_capture.Read(_frame) && !_frame.Empty()) return true;
        if (_status == CameraStatus.Ok) _status = CameraStatus.Stalled;
        return false;
    }

    /// <summary>Idempotent; a closed camera reads as not configured again.</summary>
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

    private void CloseCore()
    {
        _capture?.Dispose();
        _capture = null;
        _status = CameraStatus.NotConfigured;
        (_frameWidth, _frameHeight) = (0, 0);
    }
}
