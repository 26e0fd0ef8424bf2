/*
 * Starts the WPF clipboard helper only when it was launched with a startup flag by the manager
 * executable. It then sets up logging, the theme, the render mode, the RPC client and the tray
 * icon, and creates the main window either visibly or with a brief off-screen show and hide. Three
 * background threads each wait on a named auto-reset event plus a shared exit event, and hand the
 * resulting work to the UI dispatcher: showing the window, reloading the tray setting, or
 * reloading the theme. RPC client events are forwarded to the static MainViewModel. OnExit raises
 * the exit signal first, then detaches and disposes the client and handles.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TalneLin.Helper;
using TalneLin.Interop;
using TalneLin.Models;
using TalneLin.ViewModels;
using RenroRix.Logging;

namespace TalneLin
{
    public partial class App : Application
    {
        private const string LogTag = "TalneLin.App";
        /// <summary>
        /// The three names are system-wide kernel event names that another process can open and
        /// set. Each name drives exactly one watcher thread below.
        /// </summary>
        private const string TraySettingEventName = "RenroRix_ClipboardTraySettingChanged";
        private const string ShowWindowEventName = @"RenroRix_ShowClipboardWindow";
        private const string ThemeChangedEventName = "RenroRix_ClipboardThemeChanged";
        /// <summary>
        /// This is set only in OnExit. Every watcher waits on it together with its named event, so
        /// WaitAny returns index 1 and the loop ends without needing another signal.
        /// </summary>
        private readonly ManualResetEventSlim _exitEvent = new(false);
        private readonly Themes.ClipboardThemeManager _themeManager = new();

        /// <summary>
        /// The layout matches the native structure returned for information class 0, and only
        /// InheritedFromUniqueProcessId, the parent process id, is read. Marshal.SizeOf of this
        /// struct is passed as the buffer length, so the field count and IntPtr sizes must stay as
        /// they are.
        /// </summary>
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// This is only called by GetParentProcessId. It returns an NTSTATUS, where 0 means
        /// success.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(
            IntPtr processHandle,
            int processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation,
            int processInformationLength,
            out int returnLength);

        private EventWaitHandle? _traySettingEvent;
        private EventWaitHandle? _showWindowEvent;
        private EventWaitHandle? _themeChangedEvent;
        /// <summary>
        /// It is volatile because watcher threads and queued dispatcher callbacks read it while
        /// OnExit writes it.
        /// </summary>
        private volatile bool _isExiting;
        private Thread? _traySettingWatcherThread;
        private Thread? _showWindowWatcherThread;
        private Thread? _themeChangedWatcherThread;
        /// <summary>
        /// It is volatile so the paste path and the event handlers see the latest client. OnExit
        /// swaps it to null with Interlocked.Exchange, so only one caller gets the old instance to
        /// detach and dispose.
        /// </summary>
        private static volatile ISmartShareRpcClient? _smartShareBusiness;
        /// <summary>
        /// SetTrayIconVisible is public and static, so this lock keeps the comparison with
        /// iconVisible and the registry write together as one step.
        /// </summary>
        private static readonly object IconVisibleGate = new();
        public static NotifyIconViewModel NotifyViewModel = null!;
        /// <summary>
        /// Holds the last visibility actually written to the registry. It stays null until the
        /// first successful write, so the first call always searches the registry, and later calls
        /// with the same value return early.
        /// </summary>
        private static bool? iconVisible;

        internal static event Action<bool>? UiThemeChanged;

        /// <summary>
        /// Returns false when Application.Current is not an App, for example before startup or
        /// after shutdown.
        /// </summary>
        internal static bool IsDarkUiTheme => Application.Current is App app && app._themeManager.IsDark;

        public static ISmartShareRpcClient? SmartShareBusiness => _smartShareBusiness;
        /// <summary>
        /// This is settable so the client creation in OnStartup can be swapped out; the default is
        /// the factory's Create method.
        /// </summary>
        internal static Func<ISmartShareRpcClient> CreateSmartShareRpcClient { get; set; } =
            SmartShareRpcClientFactory.Create;

        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens, and the first 12 are kept. The id only
        /// ties together the log lines of one paste.
        /// </summary>
        internal static string CreatePasteTraceId()
        {
            return Guid.NewGuid().ToString("N")[..12];
        }

        /// <summary>
        /// Set in OnStartup after the RPC events are already attached, so events arriving before
        /// then are dropped by the null-conditional calls in the handlers.
        /// </summary>
        public static MainViewModel? MainViewModel { get; internal set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Startup stops before any logger, theme or window setup unless some argument starts
            // with --hidden or --show-tray and the parent is the manager executable in this app's
            // base directory. StartsWith lets a value like --show-tray=false pass this check.
            var args = Environment.GetCommandLineArgs();

            // 安全检查：必须带 --hidden 或 --show-tray 参数（RenroRix 启动时的参数）
            if (!args.Any(a => a.StartsWith("--hidden") || a.StartsWith("--show-tray")) || !IsParentProcessManager())
            {
                LogHelper.Warn(LogTag, "Not launched by RenroRix, exiting.");
                Shutdown();
                return;
            }

            InitLogger();
            _themeManager.ReloadAndApply();
            CrashDumpWriter.Initialize(this, "TalneLin", LogHelper.LoggerInstance, LogHelper.Flush);

            // RenderCapability.Tier keeps the tier in its high word. Tier 2 means full hardware
            // support, so anything lower forces software rendering for the whole process.
            if (RenderCapability.Tier >> 16 >= 2)
            {
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
                LogHelper.Debug(LogTag, "硬件加速模式");
            }
            else
            {
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                LogHelper.Debug(LogTag, "软件渲染模式");
            }

            NotifyViewModel = new NotifyIconViewModel();
            // The handler is removed in OnExit, because SystemEvents is static and would otherwise
            // keep a reference to this App.
            SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;

            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            LogHelper.Debug(LogTag, $"OnStartup,AssemblyFileVersion:" + version.FileVersion);

            // A failure here is only logged and startup continues with SmartShareBusiness null. In
            // that state TryPasteClipboardAsync returns false and no remote events are received.
            try
            {
                _smartShareBusiness = CreateSmartShareRpcClient();
                _smartShareBusiness.ClipboardSyncEvent += OnClipboardSyncEvent;
                _smartShareBusiness.ShowClipboardMessage += OnShowClipboardMessage;
                _smartShareBusiness.RemoteClipboardListChanged += OnRemoteClipboardListChanged;
                _smartShareBusiness.RequestResult += OnRequestResult;
                LogHelper.Debug(LogTag, "SmartShareRpcClient initialized");
            }
            catch (Exception ex)
            {
                LogHelper.Warn(LogTag, $"SmartShareRpcClient init failed: {LogHelper.MaskMessage(ex.Message)}");
            }

            // Needs NotifyViewModel created above and the theme loaded by ReloadAndApply, because
            // the icon choice reads IsTrayDark.
            SetTrayIcon();

            MainViewModel = new MainViewModel();
            // MainViewModel may call this from any thread. Dispatcher.Invoke runs the update on
            // the UI thread and blocks the caller until it is done.
            MainViewModel.SetTrayIconVisibleAction = v =>
            {
                Dispatcher.Invoke(() =>
                {
                    NotifyViewModel.IconVisible = v;
                    SetTrayIconVisible();
                });
            };
            // Contains needs the exact token "--hidden", while the launch check above accepts any
            // argument that only starts with it.
            var startHidden = args.Contains("--hidden");
            // An explicit --show-tray=true or =false wins; otherwise the JSON setting is used;
            // otherwise the icon is shown. For example, "--show-tray=yes" fails bool.TryParse, so
            // the JSON value decides.
            var showTray = TryParseShowTrayArg(args, out var argIsTrayIconVisible)
                ? argIsTrayIconVisible
                : ClipboardTraySettingsReader.TryLoad(out var jsonIsTrayIconVisible) ? jsonIsTrayIconVisible : true;
            NotifyViewModel.IconVisible = showTray;
            SetTrayIconVisible();
            LogHelper.Info(LogTag, $"Tray icon initial visibility: {showTray}, startHidden: {startHidden}");

            // 显示主窗口
            var mainWindow = new MainWindow();
            // Assigned before any show, so the show-window watcher, which reads MainWindow, always
            // finds this window.
            MainWindow = mainWindow;
            if (startHidden)
            {
                mainWindow.PrepareOffscreenStartupPlacement();

                // WPF disables Loaded/IsVisible until the window is actually shown.
                // Briefly show it off-screen so settings load, then hide without taskbar button.
                var previousOpacity = mainWindow.Opacity;
                // Opacity 0 hides the brief Show from view, and the finally block restores the old
                // opacity even if Show or Hide throws.
                mainWindow.Opacity = 0;
                try
                {
                    mainWindow.Show();
                    mainWindow.Hide();
                }
                finally
                {
                    mainWindow.Opacity = previousOpacity;
                }
                // In the hidden path placement is prepared after the show/hide cycle, and in the
                // visible path before Show. Either way it is the last placement step before a real
                // show.
                mainWindow.PrepareInitialPlacement();
            }
            else
            {
                mainWindow.PrepareInitialPlacement();
                mainWindow.Show();
            }

            // 监听新实例信号事件
            StartShowWindowWatcher();
            // Each watcher creates its named event itself. If that fails, only that watcher is
            // skipped with a warning and startup goes on.
            StartTraySettingWatcher();
            StartThemeChangedWatcher();
            LogHelper.Debug(LogTag, "SmartShareRpcClient started");
        }

        private void SystemEvents_UserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            // Only the General and Color categories are acted on; all other preference changes are
            // ignored.
            if (e.Category == UserPreferenceCategory.General || e.Category == UserPreferenceCategory.Color)
            {
                LogHelper.Debug(LogTag, $"SystemEvents_UserPreferenceChanged:{e.Category}");
                // BeginInvoke queues the refresh on the UI thread without blocking the caller. The
                // _isExiting check drops work that runs after OnExit has begun.
                Dispatcher.BeginInvoke(() =>
                {
                    if (_isExiting)
                    {
                        return;
                    }

                    _themeManager.RefreshSystemTheme();
                    UiThemeChanged?.Invoke(_themeManager.IsDark);
                    SetTrayIconCore();
                });
            }
        }

        private void SetTrayIcon()
        {
            SetTrayIconCore();
        }

        private void SetTrayIconCore()
        {
            // The tray icon follows IsTrayDark, not the IsDark value that UiThemeChanged listeners
            // receive.
            var isTrayDark = _themeManager.IsTrayDark;
            LogHelper.Info(
                LogTag,
                $"Tray theme refreshed: mode={_themeManager.CurrentTheme}, isDark={isTrayDark}");
            var iconUri = new Uri(isTrayDark ? "pack://application:,,,/Assets/Icons/logo_dark.ico" : "pack://application:,,,/Assets/Icons/logo_light.ico");
            NotifyViewModel.IconSource = new System.Windows.Media.Imaging.BitmapImage(iconUri);
        }

        // 启动托盘开关监听线程
        private void StartTraySettingWatcher()
        {
            try
            {
                // The event is created before the thread, so the lambda captures a non-null
                // handle. If creation throws, no thread is started.
                _traySettingEvent = CreateSecuredEvent(TraySettingEventName);
                _traySettingWatcherThread = new Thread(() =>
                {
                    // Index 0 is the named event and index 1 the exit event, so any result other
                    // than 0 ends the loop. Because the event is auto-reset, one Set wakes this
                    // thread once.
                    var waitHandles = new WaitHandle[] { _traySettingEvent, _exitEvent.WaitHandle };
                    while (!_isExiting)
                    {
                        var signaled = WaitHandle.WaitAny(waitHandles);
                        if (signaled != 0 || _isExiting) break;

                        // The event carries no value, so the setting is reread from JSON on every
                        // signal. A failed read leaves the current visibility unchanged.
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (_isExiting)
                            {
                                return;
                            }

                            if (!ClipboardTraySettingsReader.TryLoad(out var isTrayIconVisible))
                            {
                                LogHelper.Warn(LogTag, "Tray setting event ignored because JSON setting could not be loaded");
                                return;
                            }

                            NotifyViewModel.IconVisible = isTrayIconVisible;
                            SetTrayIconVisible();
                            LogHelper.Info(LogTag, $"Tray setting changed by event: {isTrayIconVisible}");
                        });
                    }
                })
                { IsBackground = true, Name = "TraySettingWatcher" };
                _traySettingWatcherThread.Start();
            }
            catch (Exception ex)
            {
                LogHelper.Warn(LogTag, $"StartTraySettingWatcher failed: {LogHelper.MaskMessage(ex.Message)}");
            }
        }
        // 启动新实例信号监听线程
        private void StartShowWindowWatcher()
        {
            try
            {
                _showWindowEvent = CreateSecuredEvent(ShowWindowEventName);
                _showWindowWatcherThread = new Thread(() =>
                {
                    // Same wait pattern as the tray watcher, keyed to the show-window event.
                    var waitHandles = new WaitHandle[] { _showWindowEvent, _exitEvent.WaitHandle };
                    while (!_isExiting)
                    {
                        var signaled = WaitHandle.WaitAny(waitHandles);
                        if (signaled != 0 || _isExiting) break;

                        Dispatcher.BeginInvoke(() =>
                        {
                            if (_isExiting)
                            {
                                return;
                            }

                            if (MainWindow is { } w)
                            {
                                // Visibility is set explicitly before Show, then Activate brings
                                // the window to the front. When no MainWindow exists, only the log
                                // line runs.
                                w.Visibility = Visibility.Visible;
                                w.Show();
                                w.Activate();
                            }
                            LogHelper.Info(LogTag, "Show window by event");
                        });
                    }
                })
                { IsBackground = true, Name = "ShowWindowWatcher" };
                _showWindowWatcherThread.Start();
            }
            catch (Exception ex)
            {
                LogHelper.Warn(LogTag, $"StartShowWindowWatcher failed: {LogHelper.MaskMessage(ex.Message)}");
            }
        }

        private void StartThemeChangedWatcher()
        {
            try
            {
                _themeChangedEvent = CreateSecuredEvent(ThemeChangedEventName);
                _themeChangedWatcherThread = new Thread(() =>
                {
                    // Same wait pattern as the other watchers, keyed to the theme event.
                    var waitHandles = new WaitHandle[] { _themeChangedEvent, _exitEvent.WaitHandle };
                    while (!_isExiting)
                    {
                        var signaled = WaitHandle.WaitAny(waitHandles);
                        if (signaled != 0 || _isExiting) break;

                        Dispatcher.BeginInvoke(() =>
                        {
                            if (_isExiting)
                            {
                                return;
                            }

                            // Uses ReloadAndApply, the startup call, rather than
                            // RefreshSystemTheme used for OS preference changes. Listeners and the
                            // tray icon are then updated the same way in both paths.
                            _themeManager.ReloadAndApply();
                            UiThemeChanged?.Invoke(_themeManager.IsDark);
                            SetTrayIconCore();
                            LogHelper.Info(LogTag, "Theme refreshed by named event");
                        });
                    }
                })
                { IsBackground = true, Name = "ClipboardThemeWatcher" };
                _themeChangedWatcherThread.Start();
            }
            catch (Exception ex)
            {
                LogHelper.Warn(LogTag, $"StartThemeChangedWatcher failed: {LogHelper.MaskMessage(ex.Message)}");
            }
        }

        /// <summary>
        /// The current user gets full control, while LocalSystem and built-in Administrators may
        /// only wait on and set or reset the event. Throws InvalidOperationException when the
        /// identity has no user SID, and the calling Start method catches and logs it.
        /// </summary>
        private static EventWaitHandle CreateSecuredEvent(string name)
        {
            var currentUserSid = System.Security.Principal.WindowsIdentity.GetCurrent().User
                ?? throw new InvalidOperationException("Current user SID is unavailable.");
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(
                currentUserSid,
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new EventWaitHandleAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                AccessControlType.Allow));
            security.AddAccessRule(new EventWaitHandleAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                AccessControlType.Allow));
            // Initially unsignaled and auto-reset, so a Set made while nobody waits stays pending
            // until exactly one wait consumes it.
            return EventWaitHandleAcl.Create(
                false,
                EventResetMode.AutoReset,
                name,
                out _,
                security);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The flag and exit event come first, so watcher loops break and dispatcher callbacks
            // already queued return without doing work.
            _isExiting = true;
            _exitEvent.Set();
            // SmartShareBusiness becomes null for concurrent pastes and handlers before the old
            // client is unsubscribed and disposed.
            var oldClient = Interlocked.Exchange(ref _smartShareBusiness, null);
            if (oldClient != null)
            {
                oldClient.ClipboardSyncEvent -= OnClipboardSyncEvent;
                oldClient.ShowClipboardMessage -= OnShowClipboardMessage;
                oldClient.RemoteClipboardListChanged -= OnRemoteClipboardListChanged;
                oldClient.RequestResult -= OnRequestResult;
                oldClient.Dispose();
            }
            SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
            // Each join waits at most one second. The threads are background threads, so one still
            // blocked does not keep the process alive. Handles are disposed only after the joins.
            _traySettingWatcherThread?.Join(TimeSpan.FromSeconds(1));
            _showWindowWatcherThread?.Join(TimeSpan.FromSeconds(1));
            _themeChangedWatcherThread?.Join(TimeSpan.FromSeconds(1));
            _traySettingEvent?.Dispose();
            _showWindowEvent?.Dispose();
            _themeChangedEvent?.Dispose();
            _exitEvent.Dispose();
            base.OnExit(e);
            // Logging is shut down last so every step above can still write log entries.
            LogHelper.Shutdown();
        }

        // ========== ISmartShareRpcClient 事件处理 ==========

        /// <summary>传输进度/同步结果/同步通知 统一事件回调，按 EventType 分发</summary>
        private static void OnClipboardSyncEvent(ClipboardSyncEventArgs args)
        {
            LogHelper.Debug(LogTag,
                $"ClipboardSyncEvent: type={args.EventType}, device={LogHelper.MaskDeviceId(args.DeviceId)}, " +
                $"progress={args.TransferredLength}/{args.TotalLength}");

            // UpdateRemoteData 由独立事件 RemoteClipboardListChanged 驱动，这里不再调用

            switch (args.EventType)
            {
                // Unlike the list-changed and request-result handlers, these calls run directly on
                // the thread that raised the event. For example, progress 512/2048 reaches
                // UpdateTransferProgress as (2048, 512), total first.
                case "progress":
                    MainViewModel?.UpdateTransferProgress(args.TotalLength, args.TransferredLength);
                    break;
                case "sync_result":
                    MainViewModel?.OnSyncResult(args.DeviceId, args.ErrorType);
                    break;
                case "data_sync_notify":
                    // The list request's task is discarded, so its outcome is not awaited or
                    // observed here.
                    MainViewModel?.OnDataSyncNotify(args.DeviceId, args.SeqId);
                    // 通知到达时主动拉取远程列表
                    _ = _smartShareBusiness?.ShowClipboardListAsync();
                    break;
                default:
                    LogHelper.Debug(LogTag, "Unknown sync event type: " + args.EventType);
                    break;
            }
        }

        /// <summary>远端剪贴板列表变化回调</summary>
        private static void OnRemoteClipboardListChanged(List<ThumbnailData> remoteItems)
        {
            LogHelper.Info(LogTag, $"OnRemoteClipboardListChanged: {remoteItems.Count} items");

            // Off the UI thread the update is queued and the method returns at once. On the UI
            // thread, or with no Application, it runs inline.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(
                    () => MainViewModel?.UpdateRemoteData(remoteItems),
                    System.Windows.Threading.DispatcherPriority.Normal);
                return;
            }

            MainViewModel?.UpdateRemoteData(remoteItems);
        }

        private static void OnShowClipboardMessage(string message)
        {
            // Only the message length is logged, not its text. A null message logs as 0 and is
            // still passed on.
            LogHelper.Debug(LogTag, $"ShowClipboardMessage: messageLen={message?.Length ?? 0}");
            MainViewModel?.ShowNotification(message);
        }

        private static void OnRequestResult(RequestResultEventArgs args)
        {
            LogHelper.Info(LogTag,
                $"OnRequestResult: seqId={args.SeqId}, deviceId={LogHelper.MaskDeviceId(args.DeviceId)}, errorType={args.ErrorType}");
            // Same marshaling rule as OnRemoteClipboardListChanged.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(
                    () => MainViewModel?.OnRequestResult(args.SeqId, args.DeviceId, args.ErrorType),
                    System.Windows.Threading.DispatcherPriority.Normal);
                return;
            }
            MainViewModel?.OnRequestResult(args.SeqId, args.DeviceId, args.ErrorType);
        }
        /// <summary>
        /// Never throws for RPC problems. It returns false when no client exists or StartPasteAsync
        /// throws, and otherwise returns the RPC's own result. Callers can pass a trace id to link
        /// their logs to this paste; a new one is made when it is null.
        /// </summary>
        internal static async Task<bool> TryPasteClipboardAsync(int seqId, string deviceId, bool isLocal, string callerTag, string? pasteTraceId = null)
        {
            pasteTraceId ??= CreatePasteTraceId();
            LogHelper.Info(callerTag,
                $"Paste requested, pasteTraceId:{pasteTraceId}, seqId:{seqId}, " +
                $"deviceId:{LogHelper.MaskDeviceId(deviceId)}, isLocal:{isLocal}");

            // The field is read once into a local, so OnExit nulling it concurrently cannot change
            // the client mid-call.
            var smartShareBusiness = SmartShareBusiness;
            if (smartShareBusiness == null)
            {
                LogHelper.Error(callerTag,
                    $"Paste skipped because SmartShareBusiness is null, pasteTraceId:{pasteTraceId}, " +
                    $"seqId:{seqId}, deviceId:{LogHelper.MaskDeviceId(deviceId)}, isLocal:{isLocal}");
                return false;
            }

            var stopwatch = Stopwatch.StartNew();
            try
            {
                LogHelper.Info(callerTag,
                    $"Paste RPC started, pasteTraceId:{pasteTraceId}, seqId:{seqId}, " +
                    $"deviceId:{LogHelper.MaskDeviceId(deviceId)}, isLocal:{isLocal}");
                // ConfigureAwait(false) lets the logging and return after the await run on a
                // thread-pool thread instead of the caller's context.
                var ok = await smartShareBusiness.StartPasteAsync(seqId, deviceId, pasteTraceId).ConfigureAwait(false);
                LogHelper.Info(callerTag,
                    $"Paste completed, pasteTraceId:{pasteTraceId}, seqId:{seqId}, " +
                    $"deviceId:{LogHelper.MaskDeviceId(deviceId)}, isLocal:{isLocal}, " +
                    $"ok:{ok}, elapsed:{stopwatch.ElapsedMilliseconds}ms");
                return ok;
            }
            catch (Exception ex)
            {
                LogHelper.Error(callerTag,
                    $"Paste failed, pasteTraceId:{pasteTraceId}, seqId:{seqId}, " +
                    $"deviceId:{LogHelper.MaskDeviceId(deviceId)}, isLocal:{isLocal}, " +
                    $"elapsed:{stopwatch.ElapsedMilliseconds}ms, exType:{ex.GetType().Name}, exMsg:{LogHelper.MaskMessage(ex.Message)}");
                return false;
            }
        }
        /// <summary>
        /// Writes IsPromoted (1 for visible, 0 for hidden) into the per-user notify-icon entry
        /// whose ExecutablePath matches this process. The write is skipped when the value equals
        /// the last one written. If no entry matches, nothing is cached, so the next call searches
        /// again. Exceptions are logged and swallowed.
        /// </summary>
        public static void SetTrayIconVisible()
        {
            try
            {
                lock (IconVisibleGate)
                {
                    bool isVisible = NotifyViewModel.IconVisible;
                    if (iconVisible == isVisible)
                    {
                        return;
                    }

                    // Returns without caching when the key is absent, so the next call tries
                    // again.
                    using var notifyIconSettingsRegKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings", true);
                    if (notifyIconSettingsRegKey is null)
                    {
                        return;
                    }
                    foreach (var subKeyName in notifyIconSettingsRegKey.GetSubKeyNames())
                    {
                        var subKey = notifyIconSettingsRegKey.OpenSubKey(subKeyName, true);
                        if (subKey?.GetValue("ExecutablePath") is not string executablePath)
                        {
                            continue;
                        }

                        // Everything after the last '}' is kept and matched as a suffix of this
                        // process's path. For example, "{id}\App\x.exe" gives "\App\x.exe".
                        // Without a '}', LastIndexOf gives -1, plus 1 is 0, and the whole value is
                        // compared.
                        var lastDirSeparator = executablePath.LastIndexOf("}") + 1;
                        var path = executablePath[lastDirSeparator..];
                        if (Process.GetCurrentProcess().MainModule?.FileName?.EndsWith(path) ?? false)
                        {
                            subKey?.SetValue("IsPromoted", isVisible ? 1 : 0);
                            iconVisible = isVisible;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(LogTag, $"SetTrayIconVisible failed: {LogHelper.MaskMessage(ex.Message)}");
            }

        }

        private static bool TryParseShowTrayArg(string[] args, out bool showTray)
        {
            showTray = false;
            // Only the first argument starting with "--show-tray=" counts, matched
            // case-insensitively. Split with a count of 2 keeps any later '=' in the value.
            // "--show-tray=True" gives true, while "--show-tray=1" fails because bool.TryParse
            // accepts only true/false text.
            var value = args.FirstOrDefault(a => a.StartsWith("--show-tray=", StringComparison.OrdinalIgnoreCase));
            if (value is null)
            {
                return false;
            }

            var parts = value.Split('=', 2);
            return parts.Length == 2 && bool.TryParse(parts[1], out showTray);
        }

        private static bool IsParentProcessManager()
        {
            try
            {
                // A result of 0 comes from a failed native query, and a missing parent counts as
                // not launched by the manager.
                var ppid = GetParentProcessId();
                if (ppid <= 0)
                {
                    return false;
                }

                // Full paths are compared case-insensitively. Any failure, such as the parent
                // having exited or its module being unreadable, returns false and makes startup
                // exit.
                using var parent = Process.GetProcessById(ppid);
                var parentPath = parent.MainModule?.FileName ?? string.Empty;
                var expectedManagerPath = Path.Combine(AppContext.BaseDirectory, "BratelixPCManager.exe");
                return string.Equals(
                    Path.GetFullPath(parentPath),
                    Path.GetFullPath(expectedManagerPath),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static int GetParentProcessId()
        {
            var currentProcessHandle = Process.GetCurrentProcess().Handle;
            PROCESS_BASIC_INFORMATION pbi = default;
            var size = Marshal.SizeOf(pbi);
            var status = NtQueryInformationProcess(
                currentProcessHandle,
                0,
                ref pbi,
                size,
                out _);
            // A nonzero NTSTATUS means failure and returns 0. Otherwise the parent id stored in an
            // IntPtr is cast to int.
            if (status != 0)
            {
                return 0;
            }

            return (int)pbi.InheritedFromUniqueProcessId;
        }

        private void InitLogger()
        {
            try
            {
                // Logger failures go only to Trace, so startup continues without file logging.
                LogHelper.Initialize();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"TalneLin.InitLogger failed: {ex}");
            }
        }
    }
}
