/*
 * Captures a small still image of another top-level window as a frozen WPF bitmap. Capture first
 * checks the handle and size, then tries a DWM thumbnail drawn into a hidden helper window and
 * printed at 200 by 150. If that fails, it prints the source window itself at up to 2560 by 1440.
 * Both paths reject images whose sampled pixels are nearly uniform, and both return null on native
 * failures.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Rect = System.Windows.Int32Rect;

namespace RenroRix.Popups.Services;

internal static class WindowThumbnailCapture
{
    private const uint PrintWindowRenderFullContent = 0x00000002;
    private const int ThumbnailWidth = 200;
    private const int ThumbnailHeight = 150;
    private const int MaxCaptureWidth = 2560;
    private const int MaxCaptureHeight = 1440;
    private const uint WsPopup = 0x80000000;
    private const uint WsExToolWindow = 0x00000080;
    private const uint WsExNoActivate = 0x08000000;
    private const int SwShownNoActivate = 4;
    private const uint DwmThumbnailRectDestination = 0x1;
    private const uint DwmThumbnailOpacity = 0x4;
    private const uint DwmThumbnailVisible = 0x8;
    private const uint DwmThumbnailSourceClientAreaOnly = 0x10;

    /// <summary>
    /// Returns null for a zero, destroyed or hidden handle, for an empty window rectangle, or when
    /// every capture attempt fails or looks blank.
    /// </summary>
    public static BitmapSource? Capture(ulong hwndValue)
    {
        var hwnd = new IntPtr((long)hwndValue);
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd) || !IsWindowVisible(hwnd))
            return null;

        if (!GetWindowRect(hwnd, out var nativeRect))
            return null;

        var width = nativeRect.Right - nativeRect.Left;
        var height = nativeRect.Bottom - nativeRect.Top;
        if (width <= 0 || height <= 0)
            return null;

        // The clamp bounds only the fallback bitmap; a 3840 by 2160 window yields a 2560 by 1440
        // bitmap, and only the part of the print that fits is kept.
        width = Math.Min(width, MaxCaptureWidth);
        height = Math.Min(height, MaxCaptureHeight);

        // The DWM path runs first, and when it works its 200 by 150 image is returned without the
        // full-size print.
        var dwmCapture = CaptureWithDwmThumbnail(hwnd);
        if (dwmCapture is not null)
            return dwmCapture;

        using var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        // A black background makes any area the window does not paint uniform, so IsClearlyInvalid
        // can catch an empty print.
        graphics.Clear(System.Drawing.Color.Black);

        var hdc = graphics.GetHdc();
        try
        {
            // Printing with full-content rendering is tried first and plain printing second; the
            // device context is released however this ends.
            if (!PrintWindow(hwnd, hdc, PrintWindowRenderFullContent))
            {
                if (!PrintWindow(hwnd, hdc, 0))
                    return null;
            }
        }
        finally
        {
            graphics.ReleaseHdc(hdc);
        }

        if (IsClearlyInvalid(bitmap))
            return null;

        // GetHbitmap creates a GDI handle that the garbage collector does not free, so finally
        // must delete it on every capture.
        var hBitmap = bitmap.GetHbitmap();
        try
        {
            var preview = Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap,
                IntPtr.Zero,
                Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only, so it can be used from other threads.
            preview.Freeze();
            return preview;
        }
        finally
        {
            DeleteObject(hBitmap);
        }
    }

    /// <summary>
    /// Creates a non-activating tool popup, registers a DWM thumbnail of the source into it scaled
    /// to the full 200 by 150 area, and prints that popup. Any failure returns null, and the
    /// thumbnail and popup are released either way.
    /// </summary>
    private static BitmapSource? CaptureWithDwmThumbnail(IntPtr sourceHwnd)
    {
        // A large negative position keeps the helper window out of view while it is shown.
        var captureHwnd = CreateWindowEx(
            WsExNoActivate | WsExToolWindow,
            "STATIC",
            string.Empty,
            WsPopup,
            -32000,
            -32000,
            ThumbnailWidth,
            ThumbnailHeight,
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero);
        if (captureHwnd == IntPtr.Zero)
            return null;

        var thumbnail = IntPtr.Zero;
        try
        {
            var registerResult = DwmRegisterThumbnail(captureHwnd, sourceHwnd, out thumbnail);
            // DWM calls report success as zero, so any other result abandons this path.
            if (registerResult != 0)
                return null;

            // SourceRect is left empty and not flagged, so the whole source is scaled;
            // IsSourceClientAreaOnly of zero includes the window frame.
            var properties = new DwmThumbnailProperties
            {
                Flags = DwmThumbnailRectDestination | DwmThumbnailOpacity | DwmThumbnailVisible | DwmThumbnailSourceClientAreaOnly,
                DestinationRect = new NativeRect { Left = 0, Top = 0, Right = ThumbnailWidth, Bottom = ThumbnailHeight },
                Opacity = 255,
                IsVisible = 1,
                IsSourceClientAreaOnly = 0
            };
            var updateResult = DwmUpdateThumbnailProperties(thumbnail, ref properties);
            if (updateResult != 0)
                return null;

            // The helper must be shown and DWM flushed before printing, or the thumbnail may not
            // yet be composed into it.
            ShowWindow(captureHwnd, SwShownNoActivate);
            UpdateWindow(captureHwnd);
            DwmFlush();

            using var bitmap = new System.Drawing.Bitmap(ThumbnailWidth, ThumbnailHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var graphics = System.Drawing.Graphics.FromImage(bitmap);

            var hdc = graphics.GetHdc();
            try
            {
                if (!PrintWindow(captureHwnd, hdc, PrintWindowRenderFullContent))
                    return null;
            }
            finally
            {
                graphics.ReleaseHdc(hdc);
            }

            return IsClearlyInvalid(bitmap) ? null : CreateBitmapSource(bitmap);
        }
        finally
        {
            // The thumbnail is unregistered before the helper window it draws into is destroyed.
            if (thumbnail != IntPtr.Zero)
                DwmUnregisterThumbnail(thumbnail);

            DestroyWindow(captureHwnd);
        }
    }

    private static BitmapSource CreateBitmapSource(System.Drawing.Bitmap bitmap)
    {
        var hBitmap = bitmap.GetHbitmap();
        try
        {
            var preview = Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap,
                IntPtr.Zero,
                Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            preview.Freeze();
            return preview;
        }
        finally
        {
            DeleteObject(hBitmap);
        }
    }

    /// <summary>
    /// Samples seven points: the four corners, the centre and two quarter points. A point whose
    /// red, green or blue differs from the top-left by more than 3 makes the image valid. An
    /// all-black print returns true, while a 0,0,5 pixel against 0,0,0 returns false; alpha is
    /// ignored.
    /// </summary>
    private static bool IsClearlyInvalid(System.Drawing.Bitmap bitmap)
    {
        var samples = new[]
        {
            (X: 0, Y: 0),
            (X: bitmap.Width / 2, Y: bitmap.Height / 2),
            (X: bitmap.Width - 1, Y: 0),
            (X: 0, Y: bitmap.Height - 1),
            (X: bitmap.Width - 1, Y: bitmap.Height - 1),
            (X: bitmap.Width / 4, Y: bitmap.Height / 4),
            (X: bitmap.Width * 3 / 4, Y: bitmap.Height * 3 / 4)
        };

        var first = bitmap.GetPixel(samples[0].X, samples[0].Y);
        foreach (var sample in samples.Skip(1))
        {
            var pixel = bitmap.GetPixel(sample.X, sample.Y);
            if (Math.Abs(pixel.R - first.R) > 3 ||
                Math.Abs(pixel.G - first.G) > 3 ||
                Math.Abs(pixel.B - first.B) > 3)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sequential layout mirrors the native DWM thumbnail properties structure, so field order and
    /// types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DwmThumbnailProperties
    {
        public uint Flags;
        public NativeRect DestinationRect;
        public NativeRect SourceRect;
        public byte Opacity;
        public int IsVisible;
        public int IsSourceClientAreaOnly;
    }

    /// <summary>
    /// Matches the Win32 RECT layout of four 32-bit edges.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(
        uint extendedStyle,
        string className,
        string? windowName,
        uint style,
        int x,
        int y,
        int width,
        int height,
        IntPtr parent,
        IntPtr menu,
        IntPtr instance,
        IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int command);

    [DllImport("user32.dll")]
    private static extern bool UpdateWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

    /// <summary>
    /// The dwmapi functions return HRESULT codes rather than bool.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmRegisterThumbnail(IntPtr destinationWindow, IntPtr sourceWindow, out IntPtr thumbnail);

    [DllImport("dwmapi.dll")]
    private static extern int DwmUnregisterThumbnail(IntPtr thumbnail);

    [DllImport("dwmapi.dll")]
    private static extern int DwmUpdateThumbnailProperties(IntPtr thumbnail, ref DwmThumbnailProperties properties);

    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
