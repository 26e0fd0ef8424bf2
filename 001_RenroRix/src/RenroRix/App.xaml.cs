using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.ControlCenter.Views;
using RenroRix.Notifications;
using RenroRix.Popups;
using RenroRix.Popups.Handlers;
using RenroRix.Services;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;
using RenroRix.Settings;
using RenroRix.Startup;
using RenroRix.Themes;
using RenroRix.Tray;
using RenroRix.WebView;

namespace RenroRix;

/// <summary>
/// The main program's start: one instance, the tray, the popups, the host connections and every notification
/// service, the web window; and the order in which they end.
/// </summary>
public partial class App : Application, IStartupCommandTarget
{
    private const string ClipboardHelperName = "TalneLin";
    private const string ShowClipboardWindowEventName = "RenroRix_ShowClipboardWindow";
    private const string ClipboardThemeChangedEventName = "RenroRix_ClipboardThemeChanged";
    private static readonly AppLogger Log = AppLog.For<App>();

    private readonly ExitConfirmHandler _exitConfirmHandler = new();
    private SingleInstanceManager? _singleInstance;
    private TrayManager? _tray;
    private MainWindow? _mainWindow;
    private IWebViewService? _webViewService;
    private bool _exiting;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLog.Initialize();
        RenroRix.Logging.CrashDumpWriter.Initialize(this, "BratelixPCManager", AppLog.Logger, AppLog.Flush);
        StartupProbe.Mark("app_startup");

        _singleInstance = SingleInstanceManager.Create();
        if (!await StartupCommandLine.ClaimOrForwardAsync(_singleInstance, e.Args, OnForwardedCommandLine))
        {
            Log.Info("Another instance is running: command line forwarded, exiting");
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        ThemeManager.Instance.ThemeChanged += _ => SignalNamedEvent(ClipboardThemeChangedEventName);
        StartTray();
        StartControlCenter();
        RegisterPopups();
        StartHostServices();
        StartNotificationServices();

        StartWebBridge();
        StartupProbe.Mark("services_started");

        StartupCommandLine.Dispatch(e.Args, "startup", this);
    }

    public Task<bool> OpenMainWindowIntentAsync(WebIntent intent, CancellationToken cancellationToken = default)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            if (_mainWindow is null)
            {
                return false;
            }

            ShowMainWindow();
            return intent == WebIntent.None || _mainWindow.WebViewService.PublishIntent(intent);
        }, DispatcherPriority.Normal, cancellationToken).Task;
    }

    void IStartupCommandTarget.ShowFunctionKeyLaunchFailure(FunctionKeyLaunchFailureType failure, string source)
    {
        FunctionKeyLaunchFailureNotificationService.Show(failure, source);
    }

    public void MinimizeMainWindowForBiosInstall()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_mainWindow is { IsVisible: true })
            {
                _mainWindow.WindowState = WindowState.Minimized;
            }
        });
    }

    public void OnMainTabChangedFromWebView(int tabType)
    {
        Task.Run(() => SmartShareService.Instance.NotifyMainTabChange(tabType))
            .ContinueWith(t => Log.Warn($"Main tab change notification failed: {AppLog.MaskMessage(t.Exception?.GetBaseException().Message)}"),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    public void HandleMiracastWindowSelect(string deviceId)
    {
        PopWindowRouter.Instance.Handle(PopupType.MiracastWindowSelect, JsonSerializer.SerializeToElement(new { deviceId }));
    }

    /// <summary>Opens the clipboard helper's window: starts <c>TalneLin.exe --hidden</c> if it is not running, then signals it.</summary>
    public async Task<bool> OpenClipboardWindowAsync(string source)
    {
        Log.Info($"Open clipboard window: source={source}");
        try
        {
            if (Process.GetProcessesByName(ClipboardHelperName).Length == 0)
            {
                var helperPath = Path.Combine(AppContext.BaseDirectory, ClipboardHelperName + ".exe");
                if (!File.Exists(helperPath))
                {
                    Log.Warn("Clipboard helper is missing: " + AppLog.MaskPath(helperPath));
                    return false;
                }

                Process.Start(new ProcessStartInfo(helperPath, "--hidden") { UseShellExecute = false });
            }

            // A helper that has just started creates the event once it is up.
            for (var attempt = 0; attempt < 50; attempt++)
            {
                if (SignalNamedEvent(ShowClipboardWindowEventName))
                {
                    return true;
                }

                await Task.Delay(100);
            }

            Log.Warn("Clipboard helper did not answer: show-window event unavailable");
        }
        catch (Exception ex)
        {
            Log.Warn($"Open clipboard window failed: {AppLog.MaskMessage(ex.Message)}");
        }

        return false;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Info("Application exiting");
        MiracastFailureNotificationService.Shutdown();
        LowPowerNotificationService.Shutdown();
        LanviRaReceiveNotificationService.Shutdown();
        PadShareFailureNotificationService.Shutdown();
        PadCooperationFailureNotificationService.Shutdown();
        BratelixPcHostPopupNotificationService.Shutdown();
        MiracastRuntimeService.Instance.Shutdown();
        PopWindowRouter.Instance.CloseAll();
        SmartShareService.Shutdown();
        _tray?.Dispose();
        _singleInstance?.Dispose();
        AppLog.Shutdown();
        base.OnExit(e);
    }

    private void OnForwardedCommandLine(string[] args)
    {
        Dispatcher.BeginInvoke(() => StartupCommandLine.Dispatch(args, "second-instance", this));
    }

    private void StartTray()
    {
        _tray = new TrayManager
        {
            RemoteControlMenuTextProvider = () => RemoteService.Instance.ConnectedDevice is { Length: > 0 } device
                ? new TrayManager.RemoteControlMenuText(RenroRix.Resources.Strings.TrayMenu_RemoteControlConnected, device)
                : RemoteService.Instance.IsEnabled == false
                ? new TrayManager.RemoteControlMenuText(RenroRix.Resources.Strings.TrayMenu_RemoteControlOff, RenroRix.Resources.Strings.TrayMenu_ControlDevice)
                : new TrayManager.RemoteControlMenuText(RenroRix.Resources.Strings.TrayMenu_RemoteControlNormal, RenroRix.Resources.Strings.TrayMenu_ControlDevice)
        };
        _tray.SingleClick += () =>
        {
            var controlCenter = ControlCenterWindow.GetInstance();
            if (controlCenter is null || controlCenter.WasHiddenByDeactivationRecently(500))
            {
                return;
            }

            controlCenter.TogglePanel();
        };
        _tray.DoubleClick += () =>
        {
            if (new TraySettingsStore().LoadDoubleClickActivateWindow())
            {
                ShowMainWindow();
            }
        };
        _tray.OpenClientRequested += ShowMainWindow;
        _tray.RemoteControlRequested += () => _ = OpenMainWindowIntentAsync(WebIntent.OpenRemoteControl);
        _tray.ExitRequested += OnTrayExitRequested;
    }

    private static void StartControlCenter()
    {
        ControlCenterViewModel.InitIconMap(ThemeManager.Instance.IsDark ? "Dark" : "Light");
        var viewModel = new ControlCenterViewModel();
        viewModel.InitButtons();
        ControlCenterWindow.GetInstance()!.DataContext = viewModel;
    }

    private void RegisterPopups()
    {
        var miracastMode = new MiracastModeHandler();
        var miracastWindowSelect = new MiracastWindowSelectHandler();
        var verifyCode = new VerifyCodeHandler();
        var lanviRaConflict = new MiracastLanviRaConflictHandler();
        var driverUpdate = new MiracastDriverUpdateHandler();
        PopWindowRouter.Instance.RegisterAll(
            _exitConfirmHandler,
            new DiskSpaceLowHandler(),
            new CameraInfoHandler(),
            new EarphonePairHandler(),
            new FeedbackSuccessHandler(),
            new FeedbackFailedHandler(),
            verifyCode,
            miracastMode,
            miracastWindowSelect,
            lanviRaConflict,
            driverUpdate);
        new MiracastPopupBridge(MiracastRuntimeService.Instance).Join(miracastMode, miracastWindowSelect, verifyCode, lanviRaConflict, driverUpdate);
        _exitConfirmHandler.ExitConfirmed += ExitApplication;
    }

    private void StartHostServices()
    {
        MiracastRuntimeService.Instance.Initialize();
        SmartShareService.Instance.SetCameraBallService(new CameraBallService());
        SmartShareService.Instance.ClipboardSyncShowClipboardWindow += () => _ = OpenClipboardWindowAsync("host");
        SmartShareService.Instance.LanviRaMenuSelectionRequested += (_, args) =>
            Dispatcher.BeginInvoke(() => ControlCenterWindow.GetInstance()?.ShowLanviRaWindow(args.Selection));
        SmartShareService.Instance.EarphonePopupReceived += (id, _, _, _, _) => Dispatcher.BeginInvoke(() =>
        {
            // The popup names the earphone by its local id; the handler finds it by its device id.
            var deviceId = DeviceService.Instance.Devices.FirstOrDefault(d => d.DeviceType == DeviceType.Earphone && d.LocalId == id)?.Id;
            PopWindowRouter.Instance.Handle(PopupType.EarphonePair, JsonSerializer.SerializeToElement(new { deviceId }));
        });
        new PadShareEdgeWindow(SmartShareService.Instance);
    }

    private static void StartNotificationServices()
    {
        LowPowerNotificationService.Initialize();
        ClipboardSyncNotificationService.Initialize();
        ClipboardGuideNotificationService.Initialize();
        DistributedFileNotificationService.Initialize();
        HandoffInstallNotificationService.Initialize();
        PadCooperationFailureNotificationService.Initialize();
        PadShareFailureNotificationService.Initialize();
        LanviRaReceiveNotificationService.Initialize();
        PadDragDropNotificationService.Initialize();
        MiracastFailureNotificationService.Initialize();
        TelephoneNotificationService.Initialize();
        AudioShareNotificationService.Initialize();
        NfcShareNotificationService.Initialize();
        SmartSharePromptNotificationService.Initialize();
        NetCollabNotificationService.Initialize();
        BratelixPcHostPopupNotificationService.Initialize();
    }

    private void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }

        _mainWindow.Activate();
    }

    private void OnTrayExitRequested()
    {
        if (ExitConfirmationSettings.Instance.ShowConfirmation)
        {
            PopWindowRouter.Instance.Handle(PopupType.ExitConfirm);
            return;
        }

        ExitApplication();
    }

    private async void ExitApplication()
    {
        if (_exiting)
        {
            return;
        }

        _exiting = true;
        Log.Info("Exit requested");
        try
        {
            if (_webViewService is not null)
            {
                await _webViewService.StopRubbishScanBeforeExitAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Stop rubbish scan before exit failed: {AppLog.MaskMessage(ex.Message)}");
        }

        _mainWindow?.AllowClose();
        _mainWindow?.Close();
        ControlCenterWindow.TryGetExistingInstance()?.ForceClose();
        ControlCenterWindow.SignalAppExiting();
        Shutdown();
    }

    private static bool SignalNamedEvent(string name)
    {
        if (!EventWaitHandle.TryOpenExisting(name, out var handle))
        {
            return false;
        }

        using (handle)
        {
            return handle.Set();
        }
    }
}
