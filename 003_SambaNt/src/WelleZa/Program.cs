/*
 * Runs the Samba service as a single-instance console process until Ctrl+C. Main first claims a
 * named mutex and returns at once if another process holds it. It then sends every log level to
 * the console, the debugger output and a daily file. It starts SambaService with a cancellation
 * token and waits on an endless delay. Ctrl+C cancels that token, the wait ends with
 * OperationCanceledException, and NLog is shut down in the finally block.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace WelleZa
{
    public class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced for the whole process rather than
        /// becoming collectible once the check returns.
        /// </summary>
        private static Mutex _singleInstanceMutex;

        public static async Task Main(string[] args)
        {
            if (!CheckSingleInstance())
            {
                return;
            }

            NLogManagerConfiguration();

            Logger msLogger = LogManager.GetCurrentClassLogger();

            using CancellationTokenSource cts = new();

            Console.CancelKeyPress += (_, e) =>
            {
                // Setting Cancel stops the runtime from ending the process on Ctrl+C, so
                // cancelling the token can drive an orderly shutdown instead.
                e.Cancel = true;
                cts.Cancel();
            };

            using SambaService sambaService = new(msLogger);

            try
            {
                await sambaService.StartAsync(cts.Token);
                msLogger!.Info("Samba service started successfully");

                // keep main thread in running state, until Ctrl+C
                await Task.Delay(Timeout.Infinite, cts.Token);
            }
            catch (OperationCanceledException)
            {
                msLogger!.Info("Samba service is shutting down...");
            }
            catch (Exception ex)
            {
                msLogger!.Error(ex, "Samba service encountered an error");
            }
            finally
            {
                LogManager.Shutdown();
            }
        }

        private static void NLogManagerConfiguration()
        {
            // All three targets share one line layout: the level name is lowercased and, like the
            // thread id, left-padded to five characters, so "info" becomes " info" while "debug"
            // stays unchanged.
            LoggingConfiguration nlogConfig = new();

            // 2. 控制台输出目标（带颜色）
            var consoleTarget = new ColoredConsoleTarget("console")
            {
                Layout = new SimpleLayout("${longdate} ${pad:padding=5:inner=${level:format=Name:lowercase=true}} ${pad:padding=5:inner=${threadid}} ${message:withException=true}"),
                UseDefaultRowHighlightingRules = true,
                DetectConsoleAvailable = true
            };

            // 2.5 VisualStudio output window
            var debuggerTarget = new DebuggerTarget("debugger")
            {
                Layout = new SimpleLayout("${longdate} ${pad:padding=5:inner=${level:format=Name:lowercase=true}} ${pad:padding=5:inner=${threadid}} ${message:withException=true}")
            };

            // 3. common application data log target
            FileTarget fileLogTarget = new("file_log")
            {
                FileName = "${specialfolder:folder=CommonApplicationData}/Northwind/AIoT/Log/${processname}_${shortdate}.log",
                Layout = new SimpleLayout("${longdate} ${pad:padding=5:inner=${level:format=Name:lowercase=true}} ${pad:padding=5:inner=${threadid}} ${message:withException=true}"),
                MaxArchiveFiles = 7,
                CreateDirs = true,
                AutoFlush = true,
                Encoding = Encoding.UTF8
            };

            nlogConfig.AddTarget(consoleTarget);
            nlogConfig.AddTarget(debuggerTarget);
            nlogConfig.AddTarget(fileLogTarget);

            // Each rule matches every logger name at Trace and above, so every message reaches all
            // three targets.
            nlogConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, consoleTarget));
            nlogConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, debuggerTarget));
            nlogConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, fileLogTarget));

            LogManager.Configuration = nlogConfig;
        }

        private static bool CheckSingleInstance()
        {
            try
            {
                // Because initiallyOwned is true, a newly created mutex is owned by the calling
                // thread; createdNew is false when the named mutex already exists.
                _singleInstanceMutex = new Mutex(true, "misamba_service_singleton_mutex", out bool createdNew);
                if (createdNew)
                {
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => _singleInstanceMutex?.Dispose();
                }
                return createdNew;
            }
            catch
            {
                // Any failure to create or open the mutex is treated the same as another instance
                // already running.
                return false;
            }
        }
    }
}
