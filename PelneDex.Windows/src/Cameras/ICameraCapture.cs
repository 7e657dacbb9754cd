using OpenCvSharp;
using PelneDex.Core.Platform;
using PelneDex.Core.Vision;

namespace PelneDex.Windows.Cameras;

/// <summary>
/// The one open camera of the program, shared as a singleton by monitoring, enrollment, owner
/// verification and the camera page, each of which may call it from its own thread.
/// </summary>
public interface ICameraCapture
{
    /// <summary>The device's health after the last open or grab.</summary>
    CameraStatus Status { get; }

    /// <summary>Width in pixels of the frames the open device delivers; zero when closed.</summary>
    int FrameWidth { get; }

    /// <summary>Height in pixels of the frames the open device delivers; zero when closed.</summary>
    int FrameHeight { get; }

    /// <summary>Opens the device that <paramref name="deviceId"/> names at the requested size.</summary>
    CameraOpenResult Open(string deviceId, int width, int height);

    /// <summary>
    /// Reads the next BGR frame. The returned buffer belongs to the capture and is overwritten by
    /// the next grab, so a caller that keeps it must clone it.
    /// </summary>
    bool TryGrab(out Mat frame);

    /// <summary>Releases the device; safe to call when nothing is open.</summary>
    void Close();
}
