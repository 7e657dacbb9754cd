/*
 * Draws and caches 32-pixel tray icons: the brand mark is scaled into the top 26 pixels, with a
 * coloured badge in the lower-right corner for every indicator except Inactive. Create renders
 * each indicator once under a lock and then returns the same shared Icon for the rest of the
 * process. IndicatorFor maps security states onto the four indicator categories.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using PelneDex.Core.Security;

namespace PelneDex.App.Views;

public static class TrayIconFactory
{
    private const int IconSize = 32;

    private static readonly Dictionary<TrayIndicator, Icon> Cache = new();

    /// <summary>
    /// Guards Cache so that two threads asking for the same indicator do not render it twice.
    /// </summary>
    private static readonly Lock Gate = new();

    /// <summary>
    /// States not listed here, such as Suspended and LockRequested, show as
    /// Inactive with no badge.
    /// </summary>
    public static TrayIndicator IndicatorFor(SecurityState state) => state switch
    {
        SecurityState.Protected => TrayIndicator.Protected,

        SecurityState.PresenceGracePeriod or SecurityState.RecognitionUncertain
            or SecurityState.StartingMonitoring or SecurityState.RecoveringAfterUnlock => TrayIndicator.Attention,

        SecurityState.UnknownPersonDetected or SecurityState.SpoofSuspected or SecurityState.CameraUnavailable
            or SecurityState.WorkstationLocked or SecurityState.Error => TrayIndicator.Threat,

        _ => TrayIndicator.Inactive,
    };

    public static Icon Create(TrayIndicator indicator)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(indicator, out var cached))
            {
                return cached;
            }

            var icon = Render(indicator);
            Cache[indicator] = icon;
            return icon;
        }
    }
    private static Icon Render(TrayIndicator indicator)
    {
        using var bitmap = new Bitmap(IconSize, IconSize);

        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            graphics.Clear(Color.Transparent);

            var mark = BrandAssets.MarkBitmap;
            // The mark is fitted into 26x26 keeping its aspect ratio; a 256x128 mark gets scale
            // 26/256, is drawn 26x13 at x = 3 and sits flush with the top edge.
            float scale = Math.Min(26f / mark.Width, 26f / mark.Height);

            float w = mark.Width * scale;
            float h = mark.Height * scale;
            graphics.DrawImage(mark, (IconSize - w) / 2, 0, w, h);

            if (indicator != TrayIndicator.Inactive)
            {
                DrawBadge(graphics, BadgeColor(indicator));
            }
        }

        // The returned Icon wraps the HICON made from the bitmap, so it stays usable after the
        // bitmap is disposed at the end of this method.
        nint handle = bitmap.GetHicon();
        return Icon.FromHandle(handle);
    }

    private static void DrawBadge(Graphics graphics, Color color)
    {
        // The 12-pixel dot spans 19 to 31 inside the 32-pixel icon; the dark backing circle is 1.5
        // pixels larger on every side, giving a ring that sets the dot apart from the mark.
        var bounds = new RectangleF(19, 19, 12, 12);

        using var backing = new SolidBrush(Color.FromArgb(230, 12, 13, 16));
        using var dot = new SolidBrush(color);

        graphics.FillEllipse(backing, bounds.X - 1.5f, bounds.Y - 1.5f, bounds.Width + 3f, bounds.Height + 3f);
        graphics.FillEllipse(dot, bounds);
    }

    /// <summary>
    /// Protected has no case here, so its badge is drawn in the default grey.
    /// </summary>
    private static Color BadgeColor(TrayIndicator indicator) => indicator switch
    {
        TrayIndicator.Attention => Color.FromArgb(0xFB, 0xBF, 0x24),

        TrayIndicator.Threat => Color.FromArgb(0xF8, 0x71, 0x71),

        _ => Color.FromArgb(0x7E, 0x83, 0x8C),
    };
}
