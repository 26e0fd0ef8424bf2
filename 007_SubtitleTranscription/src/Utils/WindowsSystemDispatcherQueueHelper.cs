using System.Runtime.InteropServices;

namespace SubtitleTranscription.Utils
{
    /// <summary>
    /// 亚克力背景需要当前线程有 Windows.System.DispatcherQueue，没有时创建一个
    /// </summary>
    public class WindowsSystemDispatcherQueueHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct DispatcherQueueOptions
        {
            internal int dwSize;
            internal int threadType;
            internal int apartmentType;
        }

        private const int DQTYPE_THREAD_CURRENT = 2;
        private const int DQTAT_COM_STA = 2;

        [DllImport("CoreMessaging.dll")]
        private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, ref nint dispatcherQueueController);

        private nint dispatcherQueueController = 0;

        public void EnsureWindowsSystemDispatcherQueueController()
        {
            if (global::Windows.System.DispatcherQueue.GetForCurrentThread() != null)
            {
                return;
            }
            if (dispatcherQueueController == 0)
            {
                DispatcherQueueOptions options;
                options.dwSize = Marshal.SizeOf(typeof(DispatcherQueueOptions));
                options.threadType = DQTYPE_THREAD_CURRENT;
                options.apartmentType = DQTAT_COM_STA;
                CreateDispatcherQueueController(options, ref dispatcherQueueController);
            }
        }
    }
}
