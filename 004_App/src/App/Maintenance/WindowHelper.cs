using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace App.Maintenance;

/// <summary>
/// 安装程序窗口：等待其主窗口并将其置前
/// </summary>
internal class WindowHelper
{
    private const int SwRestore = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    internal static IntPtr WaitForMainWindow(Process process, int timeout)
    {
        DateTime end = DateTime.Now.AddMilliseconds(timeout);
        while (!process.HasExited)
        {
            process.Refresh();
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                return process.MainWindowHandle;
            }
            if (DateTime.Now > end)
            {
                break;
            }
            Thread.Sleep(100);
        }
        return IntPtr.Zero;
    }

    internal static void ActivateWindow(IntPtr hWnd)
    {
        if (IsIconic(hWnd))
        {
            ShowWindow(hWnd, SwRestore);
        }
        SetForegroundWindow(hWnd);
    }
}
