using System.Runtime.InteropServices;

namespace App.Maintenance {
    internal partial class ShortcutResolver {
        /// <summary>
        /// 系统的快捷方式对象（CLSID_ShellLink），提供 IShellLinkNative 与 IPersistFile
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        internal class ShellLink {
        }
    }
}
