/*
 * Gives a native window two composition effects: a rounded-corner preference set through
 * DwmSetWindowAttribute, and an acrylic blur-behind accent set through
 * SetWindowCompositionAttribute. The two public methods are independent and can be called in
 * either order. Each returns quietly on a zero handle, and each logs a failing native call instead
 * of throwing. Apply packs an AccentPolicy into unmanaged memory, points a
 * WindowCompositionAttributeData at that block, and frees the block once the call returns.
 */
using System;
using System.Runtime.InteropServices;
using TalneLin.Helper;

namespace TalneLin.Interop
{
    /// <summary>
    /// 通过 Windows 系统亚力克特效（DWM/User32 composition）给窗口上原生 backdrop blur。
    /// 重点：不依赖 WPF 自绘伪静态毛玻璃，而是让 compositor 在窗口背后真实采样模糊底图。
    /// </summary>
    internal static class ClipboardWindowBackdrop
    {
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        /// <summary>
        /// Tint written into AccentPolicy.GradientColor; Apply takes the first value when isDark is
        /// true and the second otherwise.
        /// </summary>
        private const uint AcrylicColorDark = 0x66_808080;
        private const uint AcrylicColorLight = 0x30_FFFFFF;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int attributeValue, int attributeSize);

        [DllImport("user32.dll", EntryPoint = "SetWindowCompositionAttribute")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        public static void ApplyRoundedCorners(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            try
            {
                var corner = DWMWCP_ROUND;
                // The value is passed by reference together with its byte size, 4 for an int. The
                // returned HRESULT is only logged, so a rejected preference leaves the window
                // unchanged and raises no exception.
                var result = DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
                LogHelper.Debug(nameof(ClipboardWindowBackdrop), $"Rounded corners applied: result={result}", nameof(ApplyRoundedCorners));
            }
            catch (Exception ex)
            {
                LogHelper.Warn(nameof(ClipboardWindowBackdrop), "Apply rounded corners failed: " + LogHelper.MaskMessage(ex.Message), nameof(ApplyRoundedCorners));
            }
        }

        public static void Apply(IntPtr hwnd, bool isDark)
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var accent = new AccentPolicy
            {
                AccentState = AccentState.EnableAcrylicBlurBehind,
                GradientColor = isDark ? AcrylicColorDark : AcrylicColorLight
            };

            // The size comes from the marshalled layout of four 4-byte fields, 16 bytes. The same
            // number goes into SizeOfData, so the native side reads exactly this block.
            var accentSize = Marshal.SizeOf(accent);
            // Allocated before the try, so the finally block always has a real block to free.
            // AccentFlags and AnimationId stay 0 because only the state and the colour are set.
            var accentPtr = Marshal.AllocHGlobal(accentSize);
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(accent, accentPtr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WindowCompositionAttribute.AccentPolicy,
                    Data = accentPtr,
                    SizeOfData = accentSize
                };
                var result = SetWindowCompositionAttribute(hwnd, ref data);
                LogHelper.Debug(nameof(ClipboardWindowBackdrop), $"Acrylic applied: isDark={isDark}, result={result}", nameof(Apply));
            }
            catch (Exception ex)
            {
                LogHelper.Warn(nameof(ClipboardWindowBackdrop), "Apply acrylic failed: " + LogHelper.MaskMessage(ex.Message), nameof(Apply));
            }
            finally
            {
                Marshal.FreeHGlobal(accentPtr);
            }
        }

        /// <summary>
        /// Field order and types define the bytes the native call reads; reordering or resizing a
        /// field changes what it receives.
        /// </summary>
        private struct AccentPolicy
        {
            public AccentState AccentState;
            public uint AccentFlags;
            public uint GradientColor;
            public uint AnimationId;
        }

        private enum AccentState
        {
            Disabled = 0,
            EnableGradient = 1,
            EnableTransparentGradient = 2,
            EnableBlurBehind = 3,
            EnableAcrylicBlurBehind = 4
        }

        private enum WindowCompositionAttribute
        {
            AccentPolicy = 19
        }

        /// <summary>
        /// Data points at memory owned by Apply and is valid only until Apply's finally block frees
        /// it.
        /// </summary>
        private struct WindowCompositionAttributeData
        {
            public WindowCompositionAttribute Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }
    }
}
