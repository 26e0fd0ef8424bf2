/*
 * Routes named requests from the web frontend to native actions. HandleInternalRequest looks the
 * method name up in a table that BuildHandlers fills once, during static initialization, and each
 * entry is a Handler delegate made by one of the Register helpers. RegisterGet wraps a producer's
 * result in a code/data/message JSON envelope. RegisterSet deserializes params into a request type
 * before running an action, and RegisterAction runs a parameterless action. RegisterPopup and
 * RegisterVoiceprintRecording install custom entries. Work that touches windows goes through
 * RunOnUi, so it runs inline on the UI thread or is queued to the dispatcher and finishes after
 * the handler has returned.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.Views;
using RenroRix.Logging;
using RenroRix.MeetingAssistant;
using RenroRix.Popups;
using RenroRix.Resources;
using RenroRix.Settings;
using RenroRix.Themes;

namespace RenroRix.WebView;

/// <summary>
/// JS 侧 internalRequest 方法的中心分发器。
///
/// UI 相关操作通过 RunOnUi 派发到 UI 线程；文件选择使用 WPF 原生 OpenFileDialog。
/// </summary>
internal static class JsRequestHandler
{
    // ---- 方法表 ----
    private delegate bool Handler(object? requestParams, out string? responseJson);

    /// <summary>
    /// Shared by every deserialize and serialize call in this class; case-insensitive matching lets
    /// JSON param names bind to request properties whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Single instances shared by all handlers; the handler lambdas read them only when a request
    /// arrives, not while the table is being built.
    /// </summary>
    private static readonly ITraySettingsStore TraySettings = new TraySettingsStore();
    private static readonly ILocationServiceStore LocationService = new LocationServiceStore();
    private static readonly ElteriaInstallationService ElteriaInstallation = new();
    private static readonly ExitConfirmationSettings ExitSettings = ExitConfirmationSettings.Instance;

    /// <summary>
    /// Lookups use the default case-sensitive string comparer, so the frontend must send method
    /// names exactly as they are registered.
    /// </summary>
    private static readonly Dictionary<string, Handler> Handlers = BuildHandlers();
    private const int JsLogMaxLength = 2000;
    /// <summary>
    /// Name of a named system event that is only opened here, never created; see
    /// SaveClipboardTraySettingAndNotifyAsync.
    /// </summary>
    private const string ClipboardTraySettingEventName = "RenroRix_ClipboardTraySettingChanged";
    private static readonly TimeSpan JsLogThrottleWindow = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Time of the last JS log line actually written; MinValue lets the first line through the
    /// throttle.
    /// </summary>
    private static DateTime _lastJsLogAt = DateTime.MinValue;

    /// <summary>
    /// JS 前端 internalRequest 入口。返回 true 表示已处理，结果写入 responseJson。
    /// </summary>
    public static bool HandleInternalRequest(JsMessage msg, out string? responseJson)
    {
        // Cleared first so that every false return carries no response body.
        responseJson = null;
        if (msg.Request == null)
        {
            return false;
        }

        // An unknown method name also returns false, which tells the caller the request was not
        // handled.
        if (Handlers.TryGetValue(msg.Request.Method, out var handler))
        {
            // The handler's own result is passed through. The Register wrappers return false only
            // when something throws, so a handler that logs and rejects bad params still reports
            // true.
            return handler(msg.Request.Params, out responseJson);
        }

        return false;
    }

    // ---- 方法表构建：每个方法一行，集中维护 ----
    private static Dictionary<string, Handler> BuildHandlers()
    {
        // Each Register helper stores its entry through the indexer, so registering the same name
        // again replaces the earlier entry.
        var map = new Dictionary<string, Handler>();

        RegisterSet<MainTabChangeRequest>(map, "main_tab_change", req =>
        {
            // Only tabType 0 through 3 is accepted. For example, 4, -1 or missing params (req
            // null) are logged and dropped, yet the request still reports true.
            if (req == null || req.TabType is < 0 or > 3)
            {
                AppLog.Warn("[JsRequestHandler] main_tab_change: invalid tabType");
                return;
            }

            // This runs on the request's calling thread, not through RunOnUi. If the application
            // object is not App, nothing happens and nothing is logged.
            if (Application.Current is App app)
            {
                app.OnMainTabChangedFromWebView(req.TabType);
            }
        });

        RegisterAction(map, "window_event_minimize", () => RunOnUi(() =>
        {
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow != null)
            {
                mainWindow.WindowState = WindowState.Minimized;
            }
        }));

        RegisterAction(
            map,
            "open_device_center",
            () => RunOnUi(() =>
            {
                // GetInstance can return null; the request is then logged and ignored rather than
                // failing.
                var controlCenter = ControlCenterWindow.GetInstance();
                if (controlCenter == null)
                {
                    AppLog.Warn("[JsRequestHandler] open_device_center: control center unavailable");
                    return;
                }

                controlCenter.ShowPanel();
                controlCenter.ShowSubPanel(PageKey.DeviceCenter, Strings.DeviceCenter_Title, DeviceListClusterType.None);
            })
        );

        RegisterAction(
            map,
            "open_shared_desktop",
            () => RunOnUi(() =>
            {
                var controlCenter = ControlCenterWindow.GetInstance();
                if (controlCenter == null)
                {
                    AppLog.Warn("[JsRequestHandler] open_shared_desktop: control center unavailable");
                    return;
                }

                AppLog.Info("[JsRequestHandler] open_shared_desktop: opening SmartShare desktop device list");
                controlCenter.ShowSmartShareDesktopDeviceList();
            })
        );

        // Screen mirroring, network collaboration and keyboard/mouse share all open the same
        // device-center page through OpenInterconnectDeviceList, differing only in title and
        // cluster type.
        RegisterAction(
            map,
            "open_screen_mirroring",
            () =>
                OpenInterconnectDeviceList(
                    "open_screen_mirroring",
                    Strings.Func_CastScreen,
                    DeviceListClusterType.ForMiracast
                )
        );

        RegisterSet<OpenMiracastWindowSelectRequest>(map, "open_miracast_window_select", request =>
        {
            // Trimming makes an all-whitespace device_id count as missing. Validation happens on
            // the calling thread, before anything is queued to the UI.
            var deviceId = request?.DeviceId?.Trim();
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                AppLog.Warn("[JsRequestHandler] open_miracast_window_select: missing device_id");
                return;
            }

            RunOnUi(() =>
            {
                // The application check is repeated inside the UI action because it runs later,
                // when Application.Current may have changed.
                if (Application.Current is App app)
                {
                    app.HandleMiracastWindowSelect(deviceId);
                }
                else
                {
                    AppLog.Warn("[JsRequestHandler] open_miracast_window_select: application is unavailable");
                }
            });
        });

        RegisterAction(
            map,
            "open_network_collaboration",
            () =>
                OpenInterconnectDeviceList(
                    "open_network_collaboration",
                    Strings.Func_HotSpotShare,
                    DeviceListClusterType.ForHotSpot
                )
        );
        RegisterAction(
            map,
            "open_keyboard_and_mouse_share",
            () =>
                OpenInterconnectDeviceList(
                    "open_keyboard_and_mouse_share",
                    Strings.Func_KeyboardMouseShare,
                    DeviceListClusterType.ForKeyboardMouseShare
                )
        );

        // ---- 主题 ----
        RegisterGet(
            map,
            "get_theme_mode",
            () => new ThemeModeResponse(ThemeManager.Instance.CurrentTheme.ToString())
        );
        // 获取主题(小写 light/dark)
        RegisterGet(
            map,
            "get_theme",
            () => new ThemeResponse(ThemeManager.Instance.CurrentTheme.ToString().ToLowerInvariant())
        );
        // 设置主题为 light 或 dark(小写)
        RegisterSet<SetThemeModeRequest>(
            map,
            "set_theme_mode",
            req =>
            {
                // Enum.TryParse with ignoreCase true accepts "dark", "Dark" or "DARK" alike; only
                // the apply step is moved to the UI thread.
                if (req?.Mode != null && Enum.TryParse<ThemeType>(req.Mode, true, out var theme))
                {
                    RunOnUi(() => ThemeManager.Instance.ApplyTheme(theme));
                }
                else
                {
                    AppLog.Warn("[JsRequestHandler] set_theme_mode: invalid or missing mode param");
                }
            }
        );
        RegisterSet<SetThemeRequest>(
            map,
            "set_theme",
            req =>
            {
                // The raw theme value is logged before validation, so rejected values also appear
                // in the log.
                AppLog.Info($"[JsRequestHandler] set_theme: theme={req?.Theme}");
                if (req?.Theme != null && Enum.TryParse<ThemeType>(req.Theme, true, out var theme))
                {
                    RunOnUi(() => ThemeManager.Instance.ApplyTheme(theme));
                }
                else
                {
                    AppLog.Warn("[JsRequestHandler] set_theme: invalid or missing theme param");
                }
            }
        );

        // ---- 托盘/设备控制 ----
        // 获取双击托盘显示窗口开关状态
        RegisterGet(
            map,
            "get_double_click_tray_btn",
            () => new DoubleClickTrayBtnResponse(TraySettings.LoadDoubleClickActivateWindow())
        );
        RegisterGet(
            map,
            "get_exit_warn_btn",
            () => new ExitWarnBtnResponse(ExitSettings.ShowConfirmation)
        );
        // 设置退出提示开关
        RegisterSet<SetExitWarnBtnRequest>(
            map,
            "set_exit_warn_btn",
            req =>
            {
                // Missing params are logged and dropped, but the request still reports true.
                if (req == null)
                {
                    AppLog.Warn("[JsRequestHandler] set_exit_warn_btn: missing params");
                    return;
                }

                // BtnSwitch 1 turns confirmation on, and any other value (0, 2, -1) turns it off.
                // A failed save is only logged.
                if (!ExitSettings.SetShowConfirmation(req.BtnSwitch == 1))
                {
                    AppLog.Warn("[JsRequestHandler] set_exit_warn_btn: save failed");
                }
            }
        );
        // 获取定位服务是否已开启
        RegisterGet(
            map,
            "get_location_service_enabled",
            () => new LocationServiceEnabledResponse(LocationService.GetEnabled())
        );
        // 检测小爱快速指令是否已安装
        RegisterGet(
            map,
            "is_elteria_installed",
            () =>
            {
                var installationState = ElteriaInstallation.GetInstallationState();
                // Any state other than NotInstalled, SuperElteria included, yields 1.
                var installLevel = installationState == ElteriaInstallationState.NotInstalled ? 0 : 1;
                AppLog.Info($"[JsRequestHandler] is_elteria_installed: state={installationState}, result={installLevel}");
                return new ElteriaInstallationResponse(installLevel);
            }
        );
        RegisterGet(
            map,
            "is_super_elteria",
            () =>
            {
                var installationState = ElteriaInstallation.GetInstallationState();
                // Only SuperElteria yields 1, so an ordinary install gives 1 from
                // is_elteria_installed but 0 here.
                var installLevel = installationState == ElteriaInstallationState.SuperElteria ? 1 : 0;
                AppLog.Info($"[JsRequestHandler] is_super_elteria: state={installationState}, result={installLevel}");
                return new ElteriaInstallationResponse(installLevel);
            }
        );
        // Opens the location privacy page through the settings URI via OpenWindowsProcess.
        RegisterAction(
            map,
            "open_location_service_settings",
            () => OpenWindowsProcess("ms-settings:privacy-location")
        );

        RegisterSet<SetJsLogRequest>(
            map,
            "set_js_log",
            req =>
            {
                // Empty or missing text is skipped without touching the throttle timestamp.
                if (string.IsNullOrEmpty(req?.LogInfo))
                {
                    return;
                }

                var now = DateTime.UtcNow;
                // At most one line per second is written. A line arriving 0.4 s after the last
                // written one is dropped, not queued.
                if (now - _lastJsLogAt < JsLogThrottleWindow)
                {
                    return;
                }
                _lastJsLogAt = now;

                // Text longer than 2000 characters is cut. For example, a 2500-character message
                // logs its first 2000 characters followed by "...(truncated)", and the result is
                // masked before logging.
                var normalized = req.LogInfo.Length > JsLogMaxLength
                    ? req.LogInfo[..JsLogMaxLength] + "...(truncated)"
                    : req.LogInfo;
                AppLog.Info($"[JS] {AppLog.MaskMessage(normalized)}");
            }
        );

        RegisterSet<SetDoubleClickTrayBtnRequest>(
            map,
            "set_double_click_tray_btn",
            req =>
            {
                if (req == null)
                {
                    AppLog.Warn("[JsRequestHandler] set_double_click_tray_btn: missing params");
                    return;
                }

                // The save is fire-and-forget: the request reports true before the save completes.
                // The continuation runs only if the save task faults, and it only logs the error.
                _ = TraySettings.SaveDoubleClickActivateWindowAsync(req.BtnSwitch == 1)
                    .ContinueWith(
                        t =>
                            AppLog.Warn(
                                $"[JsRequestHandler] set_double_click_tray_btn: save failed, {AppLog.MaskMessage(t.Exception?.GetBaseException().Message ?? string.Empty)}"
                            ),
                        TaskContinuationOptions.OnlyOnFaulted
                    );
            }
        );

        RegisterGet(
            map,
            "get_show_clipboard_tray_btn",
            () => new BtnSwitchResponse(TraySettings.LoadShowClipboardTrayBtn() != false ? 1 : 0)
        );
        RegisterSet<SetClipboardTrayBtnRequest>(
            map,
            "set_show_clipboard_tray_btn",
            req =>
            {
                if (req == null)
                {
                    AppLog.Warn("[JsRequestHandler] set_show_clipboard_tray_btn: missing params");
                    return;
                }

                // Not awaited. The async method catches and logs its own failures, so none reach
                // this handler.
                _ = SaveClipboardTraySettingAndNotifyAsync(req.BtnSwitch == 1);
            }
        );

        RegisterVoiceprintRecording(map);

        RegisterAction(
            map,
            "open_clipboard",
            () => RunOnUi(() =>
            {
                if (Application.Current is App app)
                {
                    // The window open is started without being awaited, and the source method name
                    // is passed along.
                    app.OpenClipboardWindowAsync("open_clipboard");
                    return;
                }

                AppLog.Warn("[JsRequestHandler] open_clipboard: application unavailable");
            })
        );

        // 打开MiDrop文件传输窗口
        RegisterAction(
            map,
            "open_file_transfer",
            () => OpenLanviRaWindow("open_file_transfer")
        );

        // DeviceId is null when params are missing or malformed; it is passed through as is.
        RegisterSet<OpenLanviraFileSelectorRequest>(
            map,
            "open_lanvira_file_selector",
            req => OpenLanviRaFileSelector("open_lanvira_file_selector", req?.DeviceId)
        );

        // 反馈提交结果弹窗
        RegisterPopup(map, JsMethodDefine.kFeedbackSuccessPopup, PopupType.FeedbackSuccess);
        RegisterPopup(map, JsMethodDefine.kFeedbackFailedPopup, PopupType.FeedbackFailed);

        return map;
    }

    /// <summary>
    /// Popup 形态：把 params 原样交给 PopWindowRouter。
    /// </summary>
    private static void RegisterPopup(Dictionary<string, Handler> map, string method, PopupType type)
    {
        // Params are handed over only when they arrive as a JsonElement; anything else becomes
        // null. There is no response body, and the entry always reports handled.
        map[method] = (object? requestParams, out string? responseJson) =>
        {
            responseJson = null;
            PopWindowRouter.Instance.Handle(type, requestParams as JsonElement?);
            return true;
        };
    }

    private static void RegisterVoiceprintRecording(Dictionary<string, Handler> map)
    {
        // Request params are ignored for both voiceprint entries; the service result becomes the
        // response.
        map["voiceprint_record_cancel"] = (object? _, out string? responseJson) =>
        {
            var result = VoiceprintRecordingService.Instance.CancelRecording();
            responseJson = BuildVoiceprintOperationResponse(result);
            return true;
        };

        map["voiceprint_record_live"] = (object? _, out string? responseJson) =>
        {
            var result = VoiceprintRecordingService.Instance.GetLiveState();
            responseJson = BuildVoiceprintRecordingResponse(result);
            return true;
        };
    }

    private static string BuildVoiceprintOperationResponse(VoiceprintOperationJsResult data)
    {
        // The whole result, including its own Code and Message, becomes the data object. The
        // envelope code is normalized: 0 stays 0, and any other value such as 3 or -1 becomes 1.
        var jsonData = JsonSerializer.SerializeToNode(data, JsonOptions) as JsonObject;
        return JsonSerializer.Serialize(
            new JsResponseContext
            {
                Code = data.Code == 0 ? 0 : 1,
                Data = jsonData,
                Message = data.Message,
            },
            JsonOptions
        );
    }

    private static string BuildVoiceprintRecordingResponse(VoiceprintRecordingJsResult data)
    {
        // Same envelope rule as BuildVoiceprintOperationResponse, applied to the live recording
        // state.
        var jsonData = JsonSerializer.SerializeToNode(data, JsonOptions) as JsonObject;
        return JsonSerializer.Serialize(
            new JsResponseContext
            {
                Code = data.Code == 0 ? 0 : 1,
                Data = jsonData,
                Message = data.Message,
            },
            JsonOptions
        );
    }

    /// <summary>
    /// Persists the setting first and signals only after a successful save, so the event is never
    /// set for a value that failed to persist. Both failures are logged, never thrown.
    /// </summary>
    private static async Task SaveClipboardTraySettingAndNotifyAsync(bool enabled)
    {
        try
        {
            // ConfigureAwait(false) lets the rest run on a pool thread; nothing after it touches
            // the UI.
            await TraySettings.SaveShowClipboardTrayBtnAsync(enabled).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warn(
                $"[JsRequestHandler] set_show_clipboard_tray_btn: save failed, {AppLog.MaskMessage(ex.Message)}"
            );
            return;
        }

        try
        {
            // TryOpenExisting only opens an event created elsewhere. When none exists, nothing is
            // signalled and nothing is logged.
            if (EventWaitHandle.TryOpenExisting(ClipboardTraySettingEventName, out var eventHandle))
            {
                // Disposes only this process's handle right after setting the event.
                using (eventHandle)
                {
                    eventHandle.Set();
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn(
                $"[JsRequestHandler] set_show_clipboard_tray_btn: signal event failed, {AppLog.MaskMessage(ex.Message)}"
            );
        }
    }

    // ---- 显示器互联 ----
    private static void OpenInterconnectDeviceList(
        string sourceMethod,
        string title,
        DeviceListClusterType clusterType
    )
    {
        // The control center lookup and both panel calls run together on the UI thread.
        RunOnUi(() =>
        {
            var controlCenter = ControlCenterWindow.GetInstance();
            if (controlCenter == null)
            {
                AppLog.Warn($"[JsRequestHandler] {sourceMethod}: control center unavailable");
                return;
            }

            AppLog.Info($"[JsRequestHandler] {sourceMethod}: opening device list, cluster={clusterType}");
            controlCenter.ShowPanel();
            controlCenter.ShowSubPanel(PageKey.DeviceCenter, title, clusterType);
        });
    }

    // ============================================================
    // 注册辅助：把"反序列化参数 → 调用 lambda → 序列化响应"模板收进一处。
    // Action 形态的 lambda 由 RegisterAction 包一层包装成 Handler；
    // 新增方法直接挂一行 lambda 就行（参考 window_event_minimize）。
    // ============================================================
    private static void RegisterAction(Dictionary<string, Handler> map, string method, Action action)
    {
        // Params are ignored. Only exceptions thrown while the action itself runs give false; an
        // action that RunOnUi queued runs later on the UI thread, outside this try.
        map[method] = (object? _, out string? responseJson) =>
        {
            responseJson = null;
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[JsRequestHandler] {method}: handler threw, {AppLog.MaskMessage(ex.Message)}");
                return false;
            }
        };
    }

    /// <summary>
    /// Get 形态：无参数 → 返回序列化的响应对象（code/message/data 信封）。
    /// </summary>
    private static void RegisterGet<TRes>(Dictionary<string, Handler> map, string method, Func<TRes> produce)
    {
        // On success the code is 0 and the message is empty. SerializeToNode of a value that is
        // not a JSON object gives null Data.
        map[method] = (object? _, out string? responseJson) =>
        {
            try
            {
                var dataObj = JsonSerializer.SerializeToNode(produce(), JsonOptions) as JsonObject;
                responseJson = JsonSerializer.Serialize(
                    new JsResponseContext { Code = 0, Data = dataObj, Message = "" },
                    JsonOptions
                );
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[JsRequestHandler] {method}: handler threw, {AppLog.MaskMessage(ex.Message)}");
                responseJson = null;
                return false;
            }
        };
    }

    /// <summary>
    /// Set 形态：把 params 反序列化为 <typeparamref name="TReq"/> 后调用 handle。
    /// 反序列化失败时记一条 warn，并以 null 调用 handle。
    /// </summary>
    private static void RegisterSet<TReq>(
        Dictionary<string, Handler> map,
        string method,
        Action<TReq?> handle
    )
        where TReq : class
    {
        // Deserialize already catches JsonException itself, so only other exceptions, or ones
        // thrown by handle, reach this catch and make the result false.
        map[method] = (object? requestParams, out string? responseJson) =>
        {
            responseJson = null;
            try
            {
                var req = Deserialize<TReq>(requestParams, method);
                handle(req);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[JsRequestHandler] {method}: handler threw, {AppLog.MaskMessage(ex.Message)}");
                return false;
            }
        };
    }

    private static TReq? Deserialize<TReq>(object? requestParams, string method)
        where TReq : class
    {
        // Absent params, or params that are not a JsonElement, give null with no warning, so every
        // handle action must accept null.
        if (requestParams is not JsonElement element)
        {
            return null;
        }

        try
        {
            // The element is re-serialized to raw text and then deserialized; a JSON null literal
            // also yields null.
            return JsonSerializer.Deserialize<TReq>(element.GetRawText(), JsonOptions);
        }
        catch (JsonException ex)
        {
            AppLog.Warn($"[JsRequestHandler] {method}: params deserialize failed, {AppLog.MaskMessage(ex.Message)}");
            return null;
        }
    }

    private static void OpenLanviRaFileSelector(string sourceMethod, string? deviceId = null)
    {
        RunOnUi(() =>
        {
            var controlCenter = ControlCenterWindow.GetInstance();
            if (controlCenter == null)
            {
                AppLog.Warn($"[JsRequestHandler] {sourceMethod}: control center unavailable");
                return;
            }

            // While a modal dialog blocks the LanviRa window, no file dialog is opened.
            if (controlCenter.IsLanviRaModalDialogOpen)
            {
                AppLog.Info($"[JsRequestHandler] {sourceMethod}: LanviRa window is blocked by a modal dialog");
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择要发送的文件",
                Filter = "所有文件 (*.*)|*.*",
                Multiselect = true,
            };

            // ShowDialog blocks until the dialog closes. Both false (cancel) and null end the
            // request here.
            if (dialog.ShowDialog(Application.Current.MainWindow) != true)
            {
                AppLog.Info($"[JsRequestHandler] {sourceMethod}: file selection canceled");
                return;
            }

            var selectedFilePaths = dialog.FileNames;
            if (selectedFilePaths == null || selectedFilePaths.Length == 0)
            {
                AppLog.Info($"[JsRequestHandler] {sourceMethod}: no files selected");
                return;
            }

            // One file goes to the single-path overload, and two or more go to the array overload.
            if (selectedFilePaths.Length == 1)
            {
                controlCenter.ShowLanviRaWindow(selectedFilePaths[0], deviceId);
            }
            else
            {
                controlCenter.ShowLanviRaWindow(selectedFilePaths, deviceId);
            }

            AppLog.Info(
                $"[JsRequestHandler] {sourceMethod}: LanviRa window opened, "
                    + $"fileCount={selectedFilePaths.Length}, "
                    + $"device={AppLog.MaskDeviceId(deviceId ?? string.Empty)}"
            );
        });
    }

    private static void OpenLanviRaWindow(string sourceMethod)
    {
        RunOnUi(() =>
        {
            var controlCenter = ControlCenterWindow.GetInstance();
            if (controlCenter == null)
            {
                AppLog.Warn($"[JsRequestHandler] {sourceMethod}: control center unavailable");
                return;
            }

            AppLog.Info($"[JsRequestHandler] {sourceMethod}: opening LanviRa window");
            controlCenter.ShowLanviRaWindow();
        });
    }

    private static void OpenWindowsProcess(string executable)
    {
        try
        {
            // UseShellExecute true lets the shell resolve URIs such as ms-settings: that are not
            // executables. Failures are logged and not rethrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[JsRequestHandler] open_windows_process failed: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    // ---- 通用 ----
    private static void RunOnUi(Action action)
    {
        // Dispatcher 不可用或已开始关闭时不再派发，记一条 warn。
        var dispatcher = Application.Current?.Dispatcher;
        // A dispatcher that is shutting down or already shut down counts as unavailable, and the
        // action is dropped.
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            AppLog.Warn("[JsRequestHandler] UI action ignored because dispatcher is unavailable");
            return;
        }
        // On the UI thread the action runs inline. Otherwise BeginInvoke queues it and returns at
        // once, so callers never wait for it or see its exceptions.
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }
}
