using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace PelneDex.App.Views;

/// <summary>
/// Wires the role shared by every borderless window of the interface: rounded
/// corners on Windows 11, dragging by the title band, double-click to maximize, and
/// minimize, maximize, restore and close glyphs.
/// </summary>
public static partial class ChromeBehavior
{
    /// <summary>
    /// Windows attribute identifier for the corner preference; 2 and 3 below select the normal and
    /// small radius.
    /// </summary>
    private const int WindowCornerPreference = 33;
    private const int RoundedCorners = 2;
    private const int RoundedCornersSmall = 3;

    // Segoe Fluent Icons code points.
    public const string MinimizeGlyph = "\uE921";
    public const string MaximizeGlyph = "\uE922";
    public const string RestoreGlyph = "\uE923";
    public const string CloseGlyph = "\uE8BB";

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Asks Windows 11 to round the window corners. The request is ignored on Windows 10,
    /// where the rectangular corners remain; nothing else depends on it.
    /// </summary>
    /// <param name="window">The window whose corners are rounded.</param>
    /// <param name="small">
    /// <see langword="true" /> for the shallower radius of small surfaces such as the dialogs.
    /// </param>
    public static void ApplyRoundedCorners(Window window, bool small = false)
    {
        if (window.IsLoaded)
        {
            SetCornerPreference(window, small);
            return;
        }

        // Before SourceInitialized there is no native handle, so the request is deferred until one
        // exists.
        window.SourceInitialized += (_, _) => SetCornerPreference(window, small);
    }

    private static void SetCornerPreference(Window window, bool small)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        // A window without a handle cannot receive the attribute, so the call is skipped.
        if (handle == nint.Zero)
        {
            return;
        }

        int preference = small ? RoundedCornersSmall : RoundedCorners;
        // The return code is ignored on purpose: an older Windows rejects the attribute and keeps
        // square corners.
        DwmSetWindowAttribute(handle, WindowCornerPreference, ref preference, sizeof(int));
    }

    /// <summary>
    /// Attaches dragging and the control glyph to a window's title band.
    /// </summary>
    /// <param name="window">The window to control.</param>
    /// <param name="titleBar">The band that listens for a left-button press.</param>
    /// <param name="maximizeButton">
    /// The maximize button whose glyph follows the window state; <see langword="null" />
    /// leaves the maximize button unwired, used by the fixed-size dialogs.
    /// </param>
    public static void Attach(Window window, UIElement titleBar, System.Windows.Controls.Button? maximizeButton = null)
    {
        ApplyRoundedCorners(window);

        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            // Double-click maximizes only resizable windows; fixed-size dialogs treat it as a
            // drag.
            bool maximizes = e.ClickCount == 2
                && window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;

            if (maximizes)
            {
                ToggleMaximized(window, maximizeButton);
                return;
            }

            // A single press always drags, whether moving a restored window or a maximized
            // one. Restoring a maximized window is the maximize button's duty, not a drag's.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                window.DragMove();
            }
        };

        if (maximizeButton is not null)
        {
            maximizeButton.Click += (_, _) => ToggleMaximized(window, maximizeButton);
            // Tracking StateChanged keeps the glyph correct when the state changes by other means,
            // such as keyboard shortcuts or snapping.
            window.StateChanged += (_, _) => UpdateGlyph(window, maximizeButton);
            // Sets the initial glyph, since StateChanged fires only on later changes.
            UpdateGlyph(window, maximizeButton);
        }
    }

    /// <summary>Minimizes the window.</summary>
    public static void Minimize(Window window)
    {
        window.WindowState = WindowState.Minimized;
    }

    private static void ToggleMaximized(Window window, System.Windows.Controls.Button? maximizeButton)
    {
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        UpdateGlyph(window, maximizeButton);
    }

    private static void UpdateGlyph(Window window, System.Windows.Controls.Button? maximizeButton)
    {
        if (maximizeButton is not null)
        {
            maximizeButton.Content = window.WindowState == WindowState.Maximized ? RestoreGlyph : MaximizeGlyph;
        }
    }
}
