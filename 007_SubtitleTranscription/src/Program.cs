/*
 * Starts the WinUI application only in the first running instance: a named mutex is created, and
 * if it already existed Main returns without starting the UI, so the process ends.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Resources;
using System.Threading;
using WinRT;

namespace SubtitleTranscription
{
    /// <summary>
    /// 应用程序启动入口
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 应用程序启动入口方法
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        static void Main(string[] args)
        {
            bool isFirstInstance = false;  //检测是首次运行程序，初始化时为false
			
            //用监听事件命名并判断是否为第一次运行程序，如果为第一次运行，isFirstInstance为true
            AppGlobalConsts.CurMutex = new Mutex(true, AppGlobalConsts.MutexName, out isFirstInstance);

            // The Mutex constructor sets isFirstInstance to true only when this call created the
            // named mutex.
            if (isFirstInstance)  //第一次运行程序的话就开始后面的操作
            {
                WinRT.ComWrappersSupport.InitializeComWrappers();

                Microsoft.UI.Xaml.Application.Start((p) =>
                {
                    var context = new DispatcherQueueSynchronizationContext(
                        DispatcherQueue.GetForCurrentThread());
                    // Runs on the UI thread inside Application.Start; the DispatcherQueue-based
                    // context is set before App is created so awaits in the app resume on this
                    // thread.
                    SynchronizationContext.SetSynchronizationContext(context);
                    new App();
                });
            }
        }
    }
}
