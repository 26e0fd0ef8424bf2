/*
 * Gets the shell's icon for a file, either as a GDI+ Bitmap or as a WPF BitmapSource, through
 * Win32 calls. GetFileIconIndex asks SHGetFileInfo for the file's index in the system image list.
 * GetSystemIcon then fetches the IImageList for the extra-large list and copies the icon at that
 * index into a Bitmap. The two internal entry methods chain these steps and return null when the
 * index is 0 or any step throws. Native handles are freed once their pixels are copied: the icon
 * with DestroyIcon and the HBITMAP with DeleteObject.
 */
using System;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using Resources;

namespace App.Maintenance
{
    /// <summary>
    /// 与Win32图标相关操作
    /// </summary>
    class ShellIcons
    {
        /// <summary>
        /// Values 0 to 4 follow the Win32 SHIL image list kinds (large, small, extra large, system
        /// small, jumbo) that GetImageList takes.
        /// </summary>
        internal const int LargeImageList = 0;
        internal const int SmallImageList = 1;
        internal const int ExtraLargeImageList = 2;
        internal const int SystemSmallImageList = 3;
        internal const int JumboImageList = 4;
        internal const int JumboSize = 4;
        internal const int SmallSize = 1;
        internal const int IconSize32 = 32;

        /// <summary>
        /// Win32方法，获取图像列表
        /// </summary>
        /// <date>2019-01-27 13:15:58</date>
        [DllImport("shell32.dll", EntryPoint = "#727")]
        internal extern static int GetImageList(int iImageList, ref Guid riid, ref IImageList ppv);

        /// <summary>
        /// Win32方法，销毁图标
        /// </summary>
        /// <date>2019-01-27 13:15:44</date>
        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        internal static extern int DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap creates in GetFileIconSource.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// shell32.dll，ID
        /// </summary>
        /// <date>2019-01-29 18:05:58</date>
        [DllImport("shell32.dll", EntryPoint = "SHGetIDListFromObject")]
        internal static extern uint GetIdListFromObject([MarshalAs(UnmanagedType.IUnknown)] object iUnknown, out IntPtr ppidl);

        /// <summary>
        /// shell32.dll，文件
        /// </summary>
        /// <date>2019-01-29 18:05:58</date>
        [DllImport("Shell32.dll", EntryPoint = "SHGetFileInfo")]
        internal static extern IntPtr GetFileInfo(string pszPath, uint dwFileAttributes, ref ShellFileInfo psfi, uint cbFileInfo, uint uFlags);


        //=====================HMark 获取文件.exe图标分割线===========================

        /// <summary>
        /// 获取文件图像列表的序号，获取文件的.exe图标的核心方法
        /// </summary>
        /// <param name="fileName">目标文件路径</param>
        /// <date>2019-01-27 18:54:02</date>
        private static int GetFileIconIndex(string fileName)
        {
            // 0x4000 is SHGFI_SYSICONINDEX, so the call fills IconIndex with the system image list
            // index rather than creating an icon handle. cbFileInfo is the marshalled struct size.
            // The return value is ignored, so on failure IconIndex keeps its default 0, which
            // callers treat as no icon.
            ShellFileInfo shFileInfo = new ShellFileInfo();
            GetFileInfo(fileName, 0, ref shFileInfo, (uint)Marshal.SizeOf(shFileInfo), 0x4000 | 0x2);
            return shFileInfo.IconIndex;
        }

        /// <summary>
        /// 获取文件图像列表的系统图标
        /// </summary>
        /// <param name="iSize">文件图像列表的序号</param>
        /// <date>2019-01-27 18:54:24</date>
        private static Drawing.Bitmap GetSystemIcon(int iSize)
        {
            IImageList spiml = null;
            // The interface id comes from the string table and is passed by ref to the native
            // call.
            Guid guil = new Guid(StringTable.GetString112());
            if (spiml == null)
            {
                // Kind 0x0002 is the same value as ExtraLargeImageList. The HRESULT is ignored,
                // and a still-null interface is caught by the check below.
                GetImageList(0x0002, ref guil, ref spiml);
            }

            if (spiml == null)
            {
                return null;
            }

            IntPtr ipIcon = IntPtr.Zero;
            // Flags 0x0001|0x0020 are ILD_TRANSPARENT|ILD_IMAGE, and ipIcon receives a new icon
            // handle.
            spiml.GetIconFromList(iSize, 0x0001 | 0x0020, ref ipIcon);
            var icon = Drawing.Icon.FromHandle(ipIcon);
            Drawing.Bitmap src = icon.ToBitmap();
            // Icon.FromHandle does not take ownership, so ToBitmap copies the pixels first and
            // DestroyIcon then frees the native icon. The returned Bitmap belongs to the caller.
            DestroyIcon(ipIcon);
            return src;
        }

        /// <summary>
        /// 获取文件图像列表的系统图标
        /// </summary>
        /// <param name="qualified_path">目标文件路径</param>
        /// <date>2019-01-27 18:54:35</date>
        internal static Drawing.Bitmap GetFileIcon(string qualified_path)
        {
            try
            {
                int index = GetFileIconIndex(qualified_path);
                // Index 0 gives null, and any exception from the native calls also gives null.
                if (index == 0)
                {
                    return null;
                }
                return GetSystemIcon(index);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// 获取文件图像列表的系统图标
        /// </summary>
        /// <param name="qualified_path">目标文件路径</param>
        /// <date>2019-01-27 18:54:32</date>
        internal static BitmapSource GetFileIconSource(string qualified_path)
        {
            try
            {
                int index = GetFileIconIndex(qualified_path);
                if (index == 0) { return null; }
                var bitmap = GetSystemIcon(index);

                if (bitmap == null)
                {
                    return null;
                }

                // GetHbitmap creates a new GDI bitmap, and CreateBitmapSourceFromHBitmap copies
                // its pixels. That is why the finally block can delete the handle and dispose the
                // Bitmap however the conversion ends.
                IntPtr hBitmap = bitmap.GetHbitmap();
                try
                {
                    return Imaging.CreateBitmapSourceFromHBitmap(
                       hBitmap,
                       IntPtr.Zero,
                       Int32Rect.Empty,
                       BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(hBitmap);
                    bitmap.Dispose();
                }
            }
            catch
            {
                return null;
            }
        }

        //=================HMark 获取文件.exe图标分割线结束==========================

        #region  ENUM  图像列表枚举

        /// <summary>
        /// 获取图标尺寸相关参数
        /// </summary>
        [Flags]
        internal enum ShellIconFlags : uint
        {
            /// <summary>
            /// These flag values are as declared here; GetFileIconIndex passes raw numbers to
            /// SHGetFileInfo rather than members of this enum.
            /// </summary>
            LargeIcon = 0x00000100,
            SmallIcon = 0x00000200,
            OpenIcon = 0x00000400,
            ShellIconSize = 0x00000800,
            IdList = 0x00001000,
            UseFileAttributes = 0x00002000,
            AddOverlays = 0x00004000,
            OverlayIndex = 0x00008000,
            Selected = 0x00010000,
            LinkOverlay = 0x00020000,
            None = 0x00000000,
            IconFlag = 0x00000001,
            TypeName = 0x00000002,
            ExeType = 0x00000004,
            Attributes = 0x00000008,
            DisplayName = 0x00000010,
            IconLocation = 0x00000020,
            SysIconIndex = 0x00000040,
        }
        #endregion

        #region FUN 图像列表方法调用


        /// <summary>
        /// Field order mirrors SHFILEINFO: icon handle, icon index, attributes, then 260- and
        /// 80-character inline strings. Because the strings are fixed-size inline buffers,
        /// Marshal.SizeOf counts them in the size passed to SHGetFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ShellFileInfo
        {
            /// <summary>
            /// This matches the SizeConst given to TypeName below.
            /// </summary>
            internal const int TypeNameLength = 80;
            internal IntPtr IconHandle;
            internal int IconIndex;
            internal uint Attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string DisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            internal string TypeName;
        }

        /// <summary>
        /// Embedded in ImageInfo and passed by ref to GetImageRect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Rect
        {
            internal int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Size
        {

            int Width;
            int Height;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ExtendedData
        {
            internal int Flags;
            internal IntPtr Handle;
            internal int Count;
            internal IntPtr Reserved;
            internal int Field1;
            internal int Field2;
            internal int Field3;
            internal int Field4;
            internal int Field5;
            internal int Field6;
            internal int Field7;
            internal int Field8;
            internal int Field9;
            internal int Field10;
            internal int Field11;
            internal int Field12;
            internal int Field13;
        }

        /// <summary>
        /// Passed by ref to GetImageInfo, with ImageBounds embedding a Rect in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ImageInfo
        {
            internal IntPtr ImageBitmap;
            internal IntPtr MaskBitmap;
            internal int Planes;
            internal int BitsPerPixel;
            internal Rect ImageBounds;
        }

        /// <summary>
        /// COM calls go by vtable slot, not by name, so these members must stay in this order after
        /// IUnknown. GetIconFromList is eighth and is the only member called in this file.
        /// PreserveSig returns each HRESULT as an int instead of throwing.
        /// </summary>
        [ComImport()]
        [Guid("192B9D83-50FC-457B-90A0-2B82A8B5DAE1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IImageList
        {
            [PreserveSig]
            int AddImage(IntPtr hbmImage, IntPtr hbmMask, ref int pi);

            [PreserveSig]
            int ReplaceImage(int i, IntPtr hicon, ref int pi);

            [PreserveSig]
            int RemoveImage(int iImage, int iOverlay);

            [PreserveSig]
            int SetOverlay(int i, IntPtr hbmImage, IntPtr hbmMask);

            [PreserveSig]
            int GetIconHandle(IntPtr hbmImage, int crMask, ref int pi);

            [PreserveSig]
            int GetImageData(ref ExtendedData pimldp);

            [PreserveSig]
            int ClearImage(int i);

            /// <summary>
            /// i is the index from GetFileIconIndex, and picon receives an icon handle that the
            /// caller must free with DestroyIcon.
            /// </summary>
            [PreserveSig]
            int GetIconFromList(int i, int flags, ref IntPtr picon);

            [PreserveSig]
            int GetImageInfo(int i, ref ImageInfo pImageInfo);

            [PreserveSig]
            int CopyImage(int iDst, IImageList punkSrc, int iSrc, int uFlags);

            [PreserveSig]
            int GetImageInterface(int i1, IImageList punk2, int i2, int dx, int dy, ref Guid riid, ref IntPtr ppv);

            [PreserveSig]
            int GetNativeInterface(ref Guid riid, ref IntPtr ppv);

            [PreserveSig]
            int GetImageRect(int i, ref Rect prc);

            [PreserveSig]
            int GetIconSize(ref int cx, ref int cy);

            [PreserveSig]
            int SetIconSize(int cx, int cy);

            [PreserveSig]
            int GetImageCount(ref int pi);

            [PreserveSig]
            int SetImageCount(int uNewCount);

            [PreserveSig]
            int GetBkColor(int clrBk, ref int pclr);

            [PreserveSig]
            int SetBkColor(ref int pclr);

            [PreserveSig]
            int BeginDrag(int iTrack, int dxHotspot, int dyHotspot);

            [PreserveSig]
            int EndDrag();

            [PreserveSig]
            int DragEnter(IntPtr hwndLock, int x, int y);

            [PreserveSig]
            int DragLeave(IntPtr hwndLock);

            [PreserveSig]
            int DragMove(int x, int y);

            [PreserveSig]
            int SetDragCursorImage(ref IImageList punk, int iDrag, int dxHotspot, int dyHotspot);

            [PreserveSig]
            int DragShowNoLock(int fShow);

            [PreserveSig]
            int GetDragImage(ref Size ppt, ref Size pptHotspot, ref Guid riid, ref IntPtr ppv);

            [PreserveSig]
            int GetItemFlags(int i, ref int dwFlags);

            [PreserveSig]
            int GetOverlayImage(int iOverlay, ref int piIndex);
        };
        #endregion
    }
}
