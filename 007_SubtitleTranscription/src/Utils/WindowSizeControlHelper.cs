using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SubtitleTranscription.Utils
{
    /// <summary>
    /// 窗口大小控制：记录各窗口的大小（逻辑像素，按 DPI 换算），设置窗口大小、居中，
    /// 并通过窗口过程限制主窗口的最小、最大尺寸
    /// </summary>
    public class WindowSizeControlHelper
    {
        private class WindowDetails
        {
            public int Width;
            public int Height;
            public bool FixedSize;
            public IntPtr OldWndProc;
        }

        private static string tag = "WindowSizeControlHelper";

        private static readonly Dictionary<IntPtr, WindowDetails> windowDetails = new();

        // 窗口过程委托需一直存活
        private static readonly PinvokeHelper.WndProc newWndProc = WindowProc;

        private static int maxPositionX;
        private static int maxPositionY;
        private static int minPositionX;
        private static int minPositionY;

        public static void CreateWindowDetails(IntPtr hWnd, int width, int height)
        {
            lock (windowDetails)
            {
                windowDetails[hWnd] = new WindowDetails { Width = width, Height = height, FixedSize = true };
            }
            SetWindowSize(hWnd, width, height, true);
        }

        public static void UpdateWindowDetails(IntPtr hWnd, int width, int height, bool fixedSize = true, bool moveToCenter = true)
        {
            lock (windowDetails)
            {
                if (!windowDetails.TryGetValue(hWnd, out WindowDetails details))
                {
                    details = new WindowDetails();
                    windowDetails[hWnd] = details;
                }
                details.Width = width;
                details.Height = height;
                details.FixedSize = fixedSize;
            }
            if (fixedSize || moveToCenter)
            {
                SetWindowSize(hWnd, width, height, moveToCenter);
            }
        }

        /// <summary>
        /// 所有显示器拼成的区域，主窗口最大不超过它
        /// </summary>
        public static void SetMaxSize(int maxX, int maxY, int minX, int minY)
        {
            maxPositionX = maxX;
            maxPositionY = maxY;
            minPositionX = minX;
            minPositionY = minY;
        }

        /// <summary>
        /// 为已记录的窗口挂上窗口过程，处理最小、最大尺寸
        /// </summary>
        public static void RegisterWindowMinMax()
        {
            lock (windowDetails)
            {
                foreach (var item in windowDetails)
                {
                    if (item.Value.OldWndProc == IntPtr.Zero)
                    {
                        item.Value.OldWndProc = PinvokeHelper.SetWindowLong(item.Key, PinvokeHelper.GWLP_WNDPROC, newWndProc);
                        LogHelper.Info(tag, $"RegisterWindowMinMax,hwnd:{item.Key},ok:{item.Value.OldWndProc != IntPtr.Zero}");
                    }
                }
            }
        }

        public static void LoadIcon(IntPtr hWnd, string iconPath)
        {
            string fullPath = Path.Combine(AppContext.BaseDirectory, iconPath);
            IntPtr hIcon = PinvokeHelper.LoadImage(IntPtr.Zero, fullPath, PinvokeHelper.IMAGE_ICON, 0, 0, PinvokeHelper.LR_LOADFROMFILE | PinvokeHelper.LR_DEFAULTSIZE);
            if (hIcon == IntPtr.Zero)
            {
                LogHelper.Error(tag, $"LoadIcon failed:{fullPath}", "LoadIcon");
                return;
            }
            PinvokeHelper.SendMessage(hWnd, PinvokeHelper.WM_SETICON, (IntPtr)PinvokeHelper.ICON_SMALL, hIcon);
            PinvokeHelper.SendMessage(hWnd, PinvokeHelper.WM_SETICON, (IntPtr)PinvokeHelper.ICON_BIG, hIcon);
        }

        private static void SetWindowSize(IntPtr hWnd, int width, int height, bool moveToCenter)
        {
            float scalingFactor = PinvokeHelper.GetDpiForWindow(hWnd) / 96f;
            int cx = (int)(width * scalingFactor);
            int cy = (int)(height * scalingFactor);
            int x = (PinvokeHelper.GetSystemMetrics(PinvokeHelper.SM_CXSCREEN) - cx) / 2;
            int y = (PinvokeHelper.GetSystemMetrics(PinvokeHelper.SM_CYSCREEN) - cy) / 2;
            uint flags = PinvokeHelper.SWP_NOZORDER | PinvokeHelper.SWP_NOACTIVATE | (moveToCenter ? 0 : PinvokeHelper.SWP_NOMOVE);
            PinvokeHelper.SetWindowPos(hWnd, IntPtr.Zero, x, y, cx, cy, flags);
        }

        private static IntPtr WindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            WindowDetails details;
            lock (windowDetails)
            {
                windowDetails.TryGetValue(hWnd, out details);
            }
            if (details == null)
            {
                return IntPtr.Zero;
            }
            switch (msg)
            {
                case PinvokeHelper.WM_GETMINMAXINFO:
                    float scalingFactor = PinvokeHelper.GetDpiForWindow(hWnd) / 96f;
                    var info = Marshal.PtrToStructure<PinvokeHelper.MINMAXINFO>(lParam);
                    info.ptMinTrackSize.X = (int)(details.Width * scalingFactor);
                    info.ptMinTrackSize.Y = (int)(details.Height * scalingFactor);
                    if (details.FixedSize)
                    {
                        info.ptMaxTrackSize = info.ptMinTrackSize;
                    }
                    else
                    {
                        int maxWidth = (int)(AppGlobalConsts.MaxWidth * scalingFactor);
                        int maxHeight = (int)(AppGlobalConsts.MaxHeight * scalingFactor);
                        if (maxPositionX - minPositionX > 0)
                        {
                            maxWidth = Math.Min(maxWidth, maxPositionX - minPositionX);
                        }
                        if (maxPositionY - minPositionY > 0)
                        {
                            maxHeight = Math.Min(maxHeight, maxPositionY - minPositionY);
                        }
                        info.ptMaxTrackSize.X = Math.Max(maxWidth, info.ptMinTrackSize.X);
                        info.ptMaxTrackSize.Y = Math.Max(maxHeight, info.ptMinTrackSize.Y);
                    }
                    Marshal.StructureToPtr(info, lParam, false);
                    return IntPtr.Zero;
                case PinvokeHelper.WM_NCDESTROY:
                    lock (windowDetails)
                    {
                        windowDetails.Remove(hWnd);
                    }
                    PinvokeHelper.SetWindowLong(hWnd, PinvokeHelper.GWLP_WNDPROC, details.OldWndProc);
                    break;
            }
            return PinvokeHelper.CallWindowProc(details.OldWndProc, hWnd, msg, wParam, lParam);
        }
    }
}
