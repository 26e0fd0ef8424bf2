/*
 * Produces a frozen WPF image of an executable's associated icon, falling back to the system
 * application icon when the path is blank, missing or unreadable.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace RenroRix.Popups.Services;

internal static class WindowIconCapture
{
    /// <summary>
    /// Built on first use and shared by every fallback.
    /// </summary>
    private static readonly Lazy<BitmapSource> DefaultIcon = new(CreateDefaultIcon);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    public static BitmapSource Capture(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
            return DefaultIcon.Value;

        try
        {
            var fullPath = Path.GetFullPath(executablePath);
            if (!File.Exists(fullPath))
                return DefaultIcon.Value;

            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(fullPath);
            return icon is null ? DefaultIcon.Value : CreateBitmapSource(icon);
        }
        catch
        {
            // Any failure in path resolution or icon extraction yields the default icon instead of
            // propagating.
            return DefaultIcon.Value;
        }
    }

    private static BitmapSource CreateDefaultIcon()
    {
        return CreateBitmapSource(System.Drawing.SystemIcons.Application);
    }

    private static BitmapSource CreateBitmapSource(System.Drawing.Icon icon)
    {
        using var bitmap = icon.ToBitmap();
        // GetHbitmap allocates a GDI bitmap that the finally block frees with DeleteObject, even
        // if conversion throws.
        var handle = bitmap.GetHbitmap();
        try
        {
            var source = Imaging.CreateBitmapSourceFromHBitmap(
                handle,
                IntPtr.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image immutable and usable from threads other than the one that
            // created it.
            source.Freeze();
            return source;
        }
        finally
        {
            DeleteObject(handle);
        }
    }
}
