// Stand-in for the PInvoke.User32 package (PInvoke.User32 class): plain user32.dll declarations of the members
// that SubtitleTranscription calls, written from its callers.
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static class User32
    {
        public enum SpecialWindowHandles
        {
            HWND_TOPMOST = -1,
        }

        [Flags]
        public enum SetWindowPosFlags : uint
        {
            SWP_NOSIZE = 0x0001,
            SWP_NOMOVE = 0x0002,
            SWP_SHOWWINDOW = 0x0040,
        }

        public enum WindowShowStyle : int
        {
            SW_HIDE = 0,
        }

        public static bool SetWindowPos(IntPtr hWnd, SpecialWindowHandles hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags)
        {
            return SetWindowPos(hWnd, new IntPtr((int)hWndInsertAfter), X, Y, cx, cy, uFlags);
        }

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle nCmdShow);

        [DllImport("user32.dll")]
        public static extern int GetDpiForWindow(IntPtr hwnd);
    }
}
