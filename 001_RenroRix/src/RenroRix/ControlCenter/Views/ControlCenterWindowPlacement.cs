using System.Runtime.InteropServices;

namespace RenroRix.ControlCenter.Views;

/// <summary>
/// Places the Control Center flyout in the corner of the work area next to the taskbar, at its logical size scaled to
/// the window's DPI.
/// </summary>
internal static class ControlCenterWindowPlacement
{
    private const double LogicalWidth = 328;
    private const double LogicalHeight = 568;
    private const double LogicalMargin = 12;
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    public static void Apply(IntPtr hwnd, uint dpi, string stage)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        if (dpi == 0)
        {
            dpi = GetDpiForWindow(hwnd);
        }

        var scale = (dpi == 0 ? 96 : dpi) / 96d;
        var monitor = MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfo(monitor, ref info))
        {
            AppLog.Warn($"ControlCenter placement skipped: no monitor info, stage={stage}");
            return;
        }

        var work = info.Work;
        var width = (int)Math.Round(LogicalWidth * scale);
        var height = (int)Math.Round(LogicalHeight * scale);
        var margin = (int)Math.Round(LogicalMargin * scale);
        var x = work.Left > info.Monitor.Left ? work.Left + margin : work.Right - width - margin;
        var y = work.Top > info.Monitor.Top ? work.Top + margin : work.Bottom - height - margin;
        SetWindowPos(hwnd, IntPtr.Zero, x, y, width, height, SWP_NOZORDER | SWP_NOACTIVATE);
        AppLog.Debug($"ControlCenter placed: stage={stage}, dpi={dpi}, rect=({x},{y},{width},{height})");
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(System.Drawing.Point pt, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
}
