/*
 * Keeps shared UI state in one lazily created instance: the UI dispatcher queue, the main window
 * and dialog handles, the current XamlRoot and the current AppWindow. Each is a plain get/set
 * property with no checks. Values stay null or IntPtr.Zero until some other code assigns them, so
 * readers such as UIFunctionImplement must handle the unset case.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System;

namespace SubtitleTranscription.UIManager
{
    public class UIManager
    {
        /*
         * UIManager实例，单例模式
         */
        private static UIManager instance;

        /*
         * 返回UIManager实例
         */
        public static UIManager GetInstance()
        {
            // The instance is created on the first call and the same one is returned afterwards.
            if (instance == null)
            {
                instance = new UIManager();
            }
            return instance;
        }

        /*
         * 主窗口handle
         */
        private IntPtr mainWindowHandle = IntPtr.Zero;

        /*
         * 通用弹窗handle
         */
        private IntPtr contentDialogHandle = IntPtr.Zero;

        /*
         * UI线程
         */
        private DispatcherQueue _uiDispatcherQueue;

        /*
         * 当前xamlroot
         */
        private XamlRoot curXamlRoot;

        /*
         * 当前窗口
         */
        private AppWindow curAppWindow;

        /// <summary>
        /// Null until assigned. UIFunctionImplement reads this property to post its work, so UI
        /// updates sent before it is set are skipped.
        /// </summary>
        public DispatcherQueue UIDispatcherQueue
        {
            get { return _uiDispatcherQueue; }
            set { _uiDispatcherQueue = value; }
        }

        public IntPtr MainWindowHandle
        {
            get { return mainWindowHandle; }
            set { mainWindowHandle = value; }
        }

        public IntPtr ContentDialogHandle
        {
            get { return contentDialogHandle; }
            set { contentDialogHandle = value; }
        }

        public XamlRoot CurXamlRoot
        {
            get { return curXamlRoot; }
            set { curXamlRoot = value; }
        }

        public AppWindow CurAppWindow
        {
            get { return curAppWindow; }
            set { curAppWindow = value; }
        }
    }
}
