using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PelneDex.App.Views;

/// <summary>
/// Loads the embedded logo variants through WPF's pack URI scheme, which resolves resources
/// compiled into the executable. This works identically from a flash drive because no file
/// path is involved.
/// </summary>
public static class BrandAssets
{
    private static readonly Uri MarkUri = new("pack://application:,,,/Assets/logo-mark.png");
    private static readonly Uri LockupUri = new("pack://application:,,,/Assets/logo-lockup.png");
    /// <summary>
    /// One lock guards all three lazy fields, so concurrent first reads create each image only
    /// once.
    /// </summary>
    private static readonly Lock Gate = new();

    private static System.Windows.Media.ImageSource? _mark;
    private static System.Windows.Media.ImageSource? _lockup;
    private static Bitmap? _markBitmap;

    /// <summary>Gets the transparent shield mark.</summary>
    public static System.Windows.Media.ImageSource Mark
    {
        get
        {
            using (Gate.EnterScope())
            {
                if (_mark is null)
                {
                    BitmapImage image = new();
                    image.BeginInit();
                    image.UriSource = MarkUri;
                    // OnLoad reads the whole image at EndInit, so the resource stream is not held
                    // open afterwards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    // Freezing makes the image immutable and usable from threads other than the
                    // one that created it.
                    image.Freeze();
                    _mark = image;
                }

                return _mark;
            }
        }
    }

    /// <summary>Gets the horizontal lockup of the mark and the wordmark.</summary>
    public static System.Windows.Media.ImageSource Lockup
    {
        get
        {
            using (Gate.EnterScope())
            {
                if (_lockup is null)
                {
                    BitmapImage image = new();
                    image.BeginInit();
                    image.UriSource = LockupUri;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    _lockup = image;
                }

                return _lockup;
            }
        }
    }

    /// <summary>
    /// Gets the transparent mark as a GDI+ bitmap. The notification area context menu is drawn
    /// by a class library, so an application icon must be supplied as a <see cref="Bitmap" />.
    /// </summary>
    public static Bitmap MarkBitmap
    {
        get
        {
            using (Gate.EnterScope())
            {
                if (_markBitmap is null)
                {
                    // A missing resource fails loudly here instead of handing a null bitmap to the
                    // tray menu.
                    System.Windows.Resources.StreamResourceInfo source = Application.GetResourceStream(MarkUri)
                        ?? throw new InvalidOperationException(nameof(MarkUri));

                    using Stream stream = source.Stream;
                    MemoryStream copy = new();
                    // The bitmap is built from a copy because a GDI+ Bitmap needs its stream for
                    // its whole lifetime, and the resource stream is disposed at the end of this
                    // block; the copy stays open with the cached bitmap.
                    stream.CopyTo(copy);
                    copy.Position = 0;
                    _markBitmap = new Bitmap(copy);
                }

                return _markBitmap;
            }
        }
    }
}
