using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using SubtitleTranscription.Data.DataModel;
using NLog.Targets;
using NLog.Layouts;
using NLog.Config;
using SubtitleTranscription.Utils;
using Microsoft.UI.Dispatching;

namespace SubtitleTranscription
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            InitLogger();
            this.InitializeComponent();

            AppGlobalConsts.CurUIDispatcher = DispatcherQueue.GetForCurrentThread();
            InterfaceManager.GetInstance().BusinessFunction.StartSubtitleWork();
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used such as when the application is launched to open a specific file.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            new Task(StartLocalServer).Start();

            m_window = new MainWindow();
            m_window.Activate();
        }

        private MainWindow m_window;

        private string tag = "App";

        /// <summary>
        /// 本地服务：等待主程序通过命名管道发来的命令，收到退出命令时停止采集并退出
        /// </summary>
        private void StartLocalServer()
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(LocalServerCommand.PipeName, PipeDirection.In, 1);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server);
                    string command = reader.ReadLine();
                    LogHelper.Info(tag, $"LocalServer command:{command}", "StartLocalServer");
                    if (command == LocalServerCommand.Exit)
                    {
                        AppGlobalConsts.CurUIDispatcher.TryEnqueue(() => m_window?.ExitAndRelease());
                        return;
                    }
                }
                catch (Exception err)
                {
                    LogHelper.Error(tag, "LocalServer error:" + err.Message, "StartLocalServer");
                    return;
                }
            }
        }

        private void InitLogger()
        {    
            try
            {
                var config = new LoggingConfiguration();
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                DateTime curTime = DateTime.Now;
                string currentTime = curTime.ToString("yyyyMMdd_HHmmss");
                var fileTarget = new FileTarget("logfile")
                {
                    FileName = appData + "\\Contoso\\Subtitle\\SubtitleTranscription\\SubtitleTranscription_" + currentTime + ".txt",
                    // 自动刷新。         
                    AutoFlush = true,
                    MaxArchiveFiles = 5,
                };
                config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, fileTarget, "*");
                NLog.LogManager.Configuration = config;
                LogHelper.Init(NLog.LogManager.GetCurrentClassLogger());
            }
            catch(Exception)
            { 
            }
        }
    }
}
