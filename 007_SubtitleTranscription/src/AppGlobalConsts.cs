/*
 * Holds process-wide static values: window size limits and dialog sizes, resource-loaded window
 * titles, class and mutex names, an icon path, and slots for the single-instance mutex and a UI
 * dispatcher queue. Every size is a content size plus a border allowance, with twice the border
 * thickness added to width and once to height. The title strings come from
 * ResourcesManager.Resources when the class's static fields are initialised, so they reflect the
 * resources available at that moment. Program.Main stores its mutex in CurMutex.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using PInvoke;
using SubtitleTranscription.ResourcesManager;
using System.Drawing;
using System.Threading;
using static PInvoke.User32;
using ColorTranslator = System.Drawing.ColorTranslator;

namespace SubtitleTranscription
{
    /// <summary>
    /// 公共常量、方法类
    /// </summary>
    public class AppGlobalConsts
    {
        /// <summary>
        /// Declared before borderWidth and borderHeight because static initialisers run in textual
        /// order; placed after them, both would read 0 and every size would lose its border
        /// allowance.
        /// </summary>
        private static int borderThickness = 8;

        /// <summary>
        /// Width gets the border on both sides: 8 * 2 = 16, so MinWidth is 1080 + 16 = 1096 and
        /// MaxWidth is 1920 + 16 = 1936.
        /// </summary>
        private static int borderWidth = borderThickness * 2;
        /// <summary>
        /// Height gets one thickness only, so MinHeight is 230 + 8 = 238 and TwoLanguageMinHeight
        /// is 308; in the Point sizes below X is width and Y is height, e.g. SubtitleExportMainSize
        /// is (376, 243).
        /// </summary>
        private static int borderHeight = borderThickness;


        /// <summary>
        /// 界面最小宽度
        /// </summary>
        public static int MinWidth = 1080 + borderWidth;

        /// <summary>
        /// 单语言界面最小高度
        /// </summary>
        public static int MinHeight = 230 + borderHeight;

        /// <summary>
        /// 双语言界面最小高度
        /// </summary>
        public static int TwoLanguageMinHeight = 300 + borderHeight;


        /// <summary>
        /// 界面最大宽度
        /// </summary>
        public static int MaxWidth = 1920 + borderWidth;

        /// <summary>
        /// 界面最大高度
        /// </summary>
        public static int MaxHeight = 1080 + borderHeight;

        /// <summary>
        /// 导出字幕对话框窗口大小
        /// </summary>
        public static System.Drawing.Point SubtitleExportMainSize = new System.Drawing.Point(360 + borderWidth, 235 + borderHeight);

        /// <summary>
        /// 字幕正在导出中窗口大小
        /// </summary>
        public static System.Drawing.Point SubtitleExportingSize = new System.Drawing.Point(360 + borderWidth, 170 + borderHeight);

        /// <summary>
        /// 字幕导出失败窗口大小
        /// </summary>
        public static System.Drawing.Point SubtitleExportFailSize = new System.Drawing.Point(360 + borderWidth, 170 + borderHeight);

        /// <summary>
        /// 字幕导出成功窗口大小
        /// </summary>
        public static System.Drawing.Point SubtitleExportSuccessSize = new System.Drawing.Point(360 + borderWidth, 170 + borderHeight);

        /// <summary>
        /// 警告窗口大小
        /// </summary>
        public static System.Drawing.Point WarningDialogSize = new System.Drawing.Point(360 + borderWidth, 152 + borderHeight);

        /// <summary>
        /// 应用退出前弹出窗口大小
        /// </summary>
        public static System.Drawing.Point ExitingNoticeSize = new System.Drawing.Point(382 + borderWidth, 200 + borderHeight);

        /// <summary>
        /// 弹出网页用窗口大小
        /// </summary>
        public static System.Drawing.Point MiLoginInfoSize = new System.Drawing.Point(360 + borderWidth, 170 + borderHeight);

        /// <summary>
        /// 全程程序使用的UI主线程
        /// </summary>
        public static DispatcherQueue CurUIDispatcher;


        /// <summary>
        /// Set by Program.Main; holding the Mutex in a static field keeps it reachable for the
        /// whole run, so garbage collection cannot release its handle and free the name for a
        /// second instance.
        /// </summary>
        public static Mutex CurMutex = null;
		
		/// <summary>
        /// 监测只能运行一个实例的命名事件
        /// </summary>
        public static string MutexName = "SubtitleTranscriptionEvent";

        /// <summary>
        /// 视频会议程序识别名
        /// </summary>
        public static string MeetingAssistantClass = "MiMeetingAssistantClass";

        /// <summary>
        /// 实时字幕窗口标题名
        /// </summary>
        public static string SubtitleWindowTitle = ResourcesManager.ResourcesManager.Resources("SubtitleTranscription");
        
		/// <summary>
        /// 用于登录的网页窗口标题
        /// </summary>
        public static string MiLoginInfoTitle = ResourcesManager.ResourcesManager.Resources("MiLoginInfoTitle");

		/// <summary>
        /// 实时字幕窗口中的标题栏名
        /// </summary>
        public static string SubtitleContentTitle = ResourcesManager.ResourcesManager.Resources("SubtitleContentTitle");
        
		/// <summary>
        /// 窗口图标路径
        /// </summary>
        public static string IconPath = "Assets/logo.ico";

    }
}
