/*
 * Declares the native Windows App Runtime call that ensures the runtime is loaded, returning its
 * HRESULT as an int.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        /// Return Type: HRESULT->LONG->int
        [global::System.Runtime.InteropServices.DllImportAttribute("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
