using System.Runtime.InteropServices;
using RenroRix.Interop;

namespace RenroRix.Tray;

/// <summary>
/// Places the tray popup in physical pixels next to the tray pointer, inside the work area of the
/// monitor under the pointer, with the thread switched to per-monitor-v2 DPI while the window is created.
/// </summary>
internal static class TrayPopupWindowPlacement
{
    private static readonly nint DpiAwarenessContextPerMonitorAwareV2 = -4;
    private const uint MonitorDefaultToNearest = 2;
    private const uint SwpNoActivate = 0x0010;

    internal static nint EnterPerMonitorV2(string tag)
    {
        var previous = SetThreadDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2);
        if (previous == 0)
        {
            AppLog.Warn($"[TrayPopup] enter per-monitor-v2 failed: tag={tag}, win32Error={Marshal.GetLastWin32Error()}");
        }

        return previous;
    }

    internal static void RestoreDpiContext(nint previousContext, string tag)
    {
        if (previousContext == 0)
        {
            return;
        }

        if (SetThreadDpiAwarenessContext(previousContext) == 0)
        {
            AppLog.Warn($"[TrayPopup] restore DPI context failed: tag={tag}, win32Error={Marshal.GetLastWin32Error()}");
        }
    }

    // Moves the not yet shown window onto the pointer's monitor so that it is created at that monitor's DPI.
    internal static void Preposition(nint hwnd, int x, int y)
    {
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, x, y, 0, 0, NativeMethods.SWP_NOSIZE | SwpNoActivate);
    }

    internal static bool Apply(nint hwnd, int x, int y, string tag)
    {
        if (hwnd == 0 || !GetWindowRect(hwnd, out var windowRect))
        {
            AppLog.Warn($"[TrayPopup] placement skipped: window rect unavailable, tag={tag}");
            return false;
        }

        var monitor = MonitorFromPoint(new POINT { X = x, Y = y }, MonitorDefaultToNearest);
        var monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref monitorInfo))
        {
            AppLog.Warn($"[TrayPopup] placement skipped: monitor unavailable, tag={tag}");
            return false;
        }

        var work = monitorInfo.rcWork;
        var bounds = TrayPopupWindowBoundsCalculator.Calculate(
            new TrayPopupPhysicalRect(work.Left, work.Top, work.Right, work.Bottom),
            x,
            y,
            windowRect.Right - windowRect.Left,
            windowRect.Bottom - windowRect.Top);
        if (!bounds.IsValid)
        {
            AppLog.Warn($"[TrayPopup] placement skipped: invalid bounds, tag={tag}");
            return false;
        }

        return NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, bounds.X, bounds.Y, bounds.Width, bounds.Height, SwpNoActivate);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetThreadDpiAwarenessContext(nint dpiContext);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }
}
