/*
 * Reads the target path, and optionally the arguments, of a shell shortcut file through COM
 * interop. A ShellLink object is created and loaded from the file through IPersistFile. The same
 * object is then queried through IShellLinkNative. Load must come first, because the getters only
 * return what it filled in.
 */
using ObdeLin.Plugs;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Maintenance {
    internal partial class ShortcutResolver {
        /// <summary>
        /// With InterfaceIsIUnknown, calls are dispatched by slot position after the IUnknown
        /// methods, so members must not be reordered, removed or inserted, and SetPath must stay
        /// last.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        internal interface IShellLinkNative {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, out FindData pfd, PathFlags fFlags);
            void GetIdList(out nint ppidl);
            void SetIdList(nint pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCommand(out int piShowCmd);
            void SetShowCommand(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(nint hwnd, ResolveFlags fFlags);

            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// Flag values for Resolve; the Flags attribute lets them be OR'd together.
        /// </summary>
        [Flags]
        internal enum ResolveFlags {
            NoUserInterface = 0x01,
            NoSearch = 0x02,
            NoTracking = 0x04,
            NoLinkInfo = 0x08,
            NoReconnect = 0x10,
            NoAnyMatch = 0x20,
            NoUpdate = 0x40,
            NoPartialMatch = 0x80
        }

        /// <summary>
        /// Flag values for GetPath's fFlags; both readers in this class pass RawPath.
        /// </summary>
        [Flags]
        internal enum PathFlags {
            ShortPath = 0x01,
            UncPriority = 0x02,
            RawPath = 0x04
        }

        /// <summary>
        /// Matches the native find-data layout that GetPath fills: sequential, Unicode strings in
        /// fixed inline buffers of 260 and 14 characters, so field order and sizes must stay as
        /// they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct FindData {
            const int MaxPath = 260;
            internal int Attributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            internal int SizeHigh;
            internal int SizeLow;
            internal int Reserved0;
            internal int Reserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)]
            internal string FileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            internal string AlternateFileName;
        }

        /// <summary>
        /// Returns the stored target path requested with RawPath; the 260-character buffer bounds
        /// what GetPath can write, and the find data it fills is discarded.
        /// </summary>
        internal static string GetShortcutTarget(string filePath) {
            IShellLinkNative shellLink = new ShellLink() as IShellLinkNative;
            (shellLink as System.Runtime.InteropServices.ComTypes.IPersistFile).Load(filePath, 0);

            StringBuilder targetPath = new StringBuilder(260);
            shellLink.GetPath(targetPath, targetPath.Capacity, out FindData findData, PathFlags.RawPath);

            return targetPath.ToString();
        }

        /// <summary>
        /// Same load and path lookup as GetShortcutTarget, plus the argument string read into its
        /// own 260-character buffer; returns the pair as (target, arguments).
        /// </summary>
        public static (string, string) GetShortcutTargetAndArguments(string filePath) {
            IShellLinkNative shellLink = new ShellLink() as IShellLinkNative;
            (shellLink as System.Runtime.InteropServices.ComTypes.IPersistFile).Load(filePath, 0);

            StringBuilder targetPath = new StringBuilder(260);
            FindData findData;
            shellLink.GetPath(targetPath, targetPath.Capacity, out findData, PathFlags.RawPath);

            StringBuilder arguments = new StringBuilder(260);
            shellLink.GetArguments(arguments, arguments.Capacity);
            return (targetPath.ToString(), arguments.ToString());
        }

    }
}
