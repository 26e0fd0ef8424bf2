using System.Runtime.InteropServices;
using System.Windows;

namespace RenroRix.ControlCenter.Views;

/// <summary>
/// Keeps the flyout's UI thread per-monitor-v2 DPI aware and logs what the window's size and DPI are at each layout stage.
/// </summary>
internal static class ControlCenterDpiDiagnostics
{
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    public static void EnsureCurrentThreadPerMonitorV2(string stage)
    {
        try
        {
            if (AreDpiAwarenessContextsEqual(GetThreadDpiAwarenessContext(), PerMonitorAwareV2))
            {
                return;
            }

            var previous = SetThreadDpiAwarenessContext(PerMonitorAwareV2);
            AppLog.Info($"ControlCenter thread DPI awareness set to per-monitor-v2: stage={stage}, " +
                        $"changed={previous != IntPtr.Zero}");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            AppLog.Warn($"ControlCenter thread DPI awareness unavailable: stage={stage}, error={ex.GetType().Name}");
        }
    }

    public static void LogSnapshot(Window window, IntPtr hwnd, string stage)
    {
        GetWindowRect(hwnd, out var rect);
        AppLog.Debug($"ControlCenter DPI snapshot: stage={stage}, dpi={ControlCenterWindowPlacement.GetDpiForWindow(hwnd)}, " +
                     $"logical=({window.ActualWidth:F2},{window.ActualHeight:F2}), " +
                     $"physical=({rect.Left},{rect.Top},{rect.Right - rect.Left},{rect.Bottom - rect.Top})");
    }

    public static string DescribeSuggestedRect(IntPtr rectPointer)
    {
        if (rectPointer == IntPtr.Zero)
        {
            return "none";
        }

        var rect = Marshal.PtrToStructure<ControlCenterWindowPlacement.Rect>(rectPointer);
        return $"({rect.Left},{rect.Top},{rect.Right - rect.Left},{rect.Bottom - rect.Top})";
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetThreadDpiAwarenessContext();

    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

    [DllImport("user32.dll")]
    private static extern bool AreDpiAwarenessContextsEqual(IntPtr first, IntPtr second);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out ControlCenterWindowPlacement.Rect rect);
}
