/*
 * Connects the native service to a WebView2 page and routes SDK and host replies back to it.
 * InitAsync turns off browser-like behaviour, applies debug settings, injects a bootstrap script,
 * registers custom-scheme image filters and subscribes event handlers. Uninit stops background
 * work and detaches those same handlers, so the two must stay paired. HandleJsResponse is the hub
 * for replies: a queryId of -1 marks a pushed callback, which can update IoT, remote control,
 * clean and driver home-page state before it is posted to subscribers, while any other id is
 * answered as a one-off JsResponse. The JSON helpers report bad input through a bool or null
 * rather than by throwing.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using RenroRix.WebView;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Settings;
using RenroRix.Tray;
using RenroRix.Interop;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;
using RenroRix.Logging;
using RenroRix.MeetingAssistant;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using RenroRix.Popups;
using RenroRix.Notifications;

namespace RenroRix.Services;

partial class WebViewService : IWebViewService
{
    /// <summary>
    /// Asks SmartShare for the powerSavingMode feature and returns its feature.enabled flag. Null
    /// means the reply could not be parsed or held no boolean there, so callers can tell "unknown"
    /// apart from false. Only JSON parsing errors are caught here; a failure or cancellation inside
    /// InvokeRawAsync reaches the caller.
    /// </summary>
    async Task<bool?> GetSmartSharePowerSavePreferenceAsync(CancellationToken cancellationToken)
    {
        var requestParams = new JsonObject { ["feature"] = "powerSavingMode" };
        var response = await SmartShareService.Instance.InvokeRawAsync(
            "smartshare.featureSettings.getFeature",
            requestParams.ToJsonString(),
            cancellationToken).ConfigureAwait(false);

        try
        {
            using var document = JsonDocument.Parse(response);
            var payload = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);
            // Each ValueKind check keeps TryGetProperty and GetBoolean from throwing on the wrong
            // kind of value. For example, enabled given as the string "true" falls through to
            // null.
            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("feature", out var feature) &&
                feature.ValueKind == JsonValueKind.Object &&
                feature.TryGetProperty("enabled", out var enabled) &&
                enabled.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return enabled.GetBoolean();
            }
        }
        catch (JsonException ex)
        {
            _log.Warn(ex, "Failed to parse SmartShare power-save preference");
        }

        return null;
    }

    /// <summary>
    /// Passes every connection change to the reconciler. On connect it also re-reads the preference
    /// with the shared background token, so each reconnect refreshes it. The returned task is not
    /// awaited.
    /// </summary>
    private void OnSmartShareConnectionStateChangedForPowerSaveMode(bool connected)
    {
        _smartSharePowerSaveModeReconciler.NotifyConnectionStateChanged(connected);
        if (connected)
        {
            InitializeSmartSharePowerSaveModeAsync(_backgroundServicesCts.Token);
        }
    }

    /// <summary>
    /// Interlocked.Exchange lets the unsubscribe block run only when the started flag was set, so a
    /// second or concurrent stop skips it. The reconciler is disposed on every call.
    /// </summary>
    private void StopSmartSharePowerSaveModeReconciliation()
    {
        if (Interlocked.Exchange(
                ref _smartSharePowerSaveModeReconciliationStarted,
                0) != 0)
        {
            PerformanceModeService.Instance.ModeChanged -=
                OnPerformanceModeChangedForSmartShare;
            PerformanceModeService.Instance.AcPowerChanged -=
                OnAcPowerChangedForSmartShare;
            // The stored delegate is the same instance that was added to the static SystemEvents
            // event, so it can be removed. Clearing the field keeps a later call from removing it
            // twice.
            if (_smartSharePowerModeChangedHandler is not null)
            {
                SystemEvents.PowerModeChanged -= _smartSharePowerModeChangedHandler;
                _smartSharePowerModeChangedHandler = null;
            }
            SmartShareService.Instance.InterconnectPowerSavingChanged -=
                OnSmartSharePowerSavePreferenceChanged;
            SmartShareService.Instance.ConnectionStateChanged -=
                OnSmartShareConnectionStateChangedForPowerSaveMode;
        }

        _smartSharePowerSaveModeReconciler.Dispose();
    }

    /// <summary>
    /// Starts the disk-space reminder check with the shared background token and does not await it.
    /// </summary>
    public void StartAutoRunDiskSpaceReminderCheck()
    {
        RunAutoRunDiskSpaceReminderCheckAsync(_backgroundServicesCts.Token);
    }

    /// <summary>
    /// Starts the battery check the same way, in the background with the shared token and without
    /// awaiting.
    /// </summary>
    public void StartBatteryNotOriginalStartupCheck()
    {
        RunBatteryNotOriginalStartupCheckAsync(_backgroundServicesCts.Token);
    }

    /// <summary>
    /// Must run once the CoreWebView2 is ready and before the page loads, because a
    /// document-created script only applies to documents created after it is added. Every handler
    /// attached here is detached again in Uninit.
    /// </summary>
    public async Task InitAsync(CoreWebView2 coreWebView2)
    {
        _log.Info("WebViewService Init");

        // Both references are kept so that Uninit unsubscribes from the same instances later.
        _coreWebView2 = coreWebView2;
        _coreWebView2Environment = coreWebView2.Environment;

        // Disable WebView2 default accelerator keys, swipe navigation and zoom
        // so the page does not behave like a browser.
        coreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        coreWebView2.Settings.IsSwipeNavigationEnabled = false;
        coreWebView2.Settings.IsPinchZoomEnabled = false;
        coreWebView2.Settings.IsZoomControlEnabled = false;

        // DevTools and the default context menu are on when either the saved web-debug mark or
        // WebViewDebugSettings.Current enables them. For example, a mark of false with
        // DevToolsEnabled true still enables DevTools.
        var debugSettings = new TraySettingsStore();
        IsWebDebugMode = debugSettings.LoadWebDebugMark();
        var effectiveDebugSettings = WebViewDebugSettings.Current;
        coreWebView2.Settings.AreDevToolsEnabled =
            IsWebDebugMode || effectiveDebugSettings.DevToolsEnabled;
        coreWebView2.Settings.AreDefaultContextMenusEnabled =
            IsWebDebugMode || effectiveDebugSettings.ContextMenuEnabled;
        _log.Info($"WebView debug mode: webDebug={IsWebDebugMode}, " +
                  $"devTools={coreWebView2.Settings.AreDevToolsEnabled}, " +
                  $"contextMenu={coreWebView2.Settings.AreDefaultContextMenusEnabled}, " +
                  $"cdp={effectiveDebugSettings.CdpEnabled}");

        // 注入用户协议内容可见性门禁，页面创建的瞬间执行
        await coreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            PrivacyContentVisibilityGate.CreateBootstrapScript(IsPrivacyAccepted));

        // System accelerate page loads its icons through a custom URL scheme
        coreWebView2.AddWebResourceRequestedFilter(
            "mi://service_center/system_accelerate/icons/*",
            CoreWebView2WebResourceContext.Image);

        // Clean 页面通过自定义 URL 读取图标
        coreWebView2.AddWebResourceRequestedFilter(
            "mi://service_center/rubbish_cleanup/icons/*",
            CoreWebView2WebResourceContext.Image);

        // 扩展功能页从本地图标缓存读取图标
        coreWebView2.AddWebResourceRequestedFilter(
            "mi://service_center/function_key/icons/*",
            CoreWebView2WebResourceContext.Image);

        coreWebView2.WebResourceRequested += OnWebResourceRequested;
        coreWebView2.WebMessageReceived += OnWebMessageReceived;
        coreWebView2.NewWindowRequested += OnNewWindowRequested;
        coreWebView2.NavigationStarting += OnNavigationStarting;
        coreWebView2.NavigationCompleted += OnNavigationCompleted;
        _coreWebView2Environment.BrowserProcessExited += OnBrowserProcessExited;
        // These subscriptions are on shared service instances, and each one holds a reference to
        // this service, so every one needs a matching removal in Uninit.
        SmartShareService.Instance.CallbackEventReceived += OnSmartShareCallbackEvent;
        SmartShareService.Instance.HostStateChanged += OnSmartShareHostStateChanged;
        MiracastRuntimeService.Instance.FrontendModeSyncRequested +=
            OnMiracastFrontendModeSyncRequested;
        _exitConfirmationSettings.Changed += OnExitConfirmationChanged;
    }

    /// <summary>
    /// First stops recording (without awaiting), privacy requests, business callbacks and
    /// power-save reconciliation. Then it clears the pending intent, removes each handler that
    /// InitAsync attached, and finally resets the close handshake.
    /// </summary>
    public void Uninit()
    {
        // 客户端退出时终止可能残留的录音进程
        VoiceprintRecordingService.Instance.TerminateRecordingAsync(restoreMicMode: true);
        CancelMiServicePrivacyRequests();
        StopBusinessCallback();
        StopSmartSharePowerSaveModeReconciliation();

        // Cleared under the _intentSync lock that guards this field.
        lock (_intentSync)
            _pendingIntent = null;

        // The field is read into a local once, so the null check and the unsubscribes use the same
        // instance. Calling Uninit before InitAsync, or calling it twice, skips this block.
        var coreWebView2 = _coreWebView2;
        if (coreWebView2 is not null)
        {
            coreWebView2.WebResourceRequested -= OnWebResourceRequested;
            coreWebView2.WebMessageReceived -= OnWebMessageReceived;
            coreWebView2.NewWindowRequested -= OnNewWindowRequested;
            coreWebView2.NavigationStarting -= OnNavigationStarting;
            coreWebView2.NavigationCompleted -= OnNavigationCompleted;
            _coreWebView2 = null;
        }

        var coreWebView2Environment = _coreWebView2Environment;
        if (coreWebView2Environment is not null)
        {
            coreWebView2Environment.BrowserProcessExited -= OnBrowserProcessExited;
            _coreWebView2Environment = null;
        }
        SmartShareService.Instance.CallbackEventReceived -= OnSmartShareCallbackEvent;
        SmartShareService.Instance.HostStateChanged -= OnSmartShareHostStateChanged;
        MiracastRuntimeService.Instance.FrontendModeSyncRequested -=
            OnMiracastFrontendModeSyncRequested;
        _exitConfirmationSettings.Changed -= OnExitConfirmationChanged;
        // Done last so a later InitAsync starts with no close request pending in the handshake.
        _clientWindowCloseHandshake.Reset();
    }

    /// <summary>
    /// Records the close request in the handshake before publishing it to the page. The return
    /// value is that of PublishClientWindowCloseRequest.
    /// </summary>
    public bool RequestClientWindowClose()
    {
        _clientWindowCloseHandshake.RequestClose();
        return PublishClientWindowCloseRequest();
    }

    /// <summary>
    /// Public entry for queries without a source; the private overload is shared with callers that
    /// pass one.
    /// </summary>
    public void HandleJsQuery(JsQuery query)
    {
        HandleJsQuery(query, null);
    }

    private void HandleJsQuery(JsQuery query, string? source)
    {
        // Queries with null Data are dropped with a warning before the mode is checked, so neither
        // handler needs its own null check.
        if (query.Data is null)
        {
            _log.Warn("HandleJsQuery: missing data");
            return;
        }

        switch (query.Mode)
        {
            case QueryMode.Request:
                HandleJsRequest(query.Data, source);
                break;
            case QueryMode.Cancel:
                HandleJsCancel(query.Data);
                break;
            default:
                // The mode is logged as an integer, so a value that QueryMode does not define
                // still shows up in the log.
                _log.Warn($"HandleJsQuery: unsupported mode={(int)query.Mode}");
                break;
        }
    }

    /// <summary>
    /// Routes one native reply back to the page. A queryId of -1 marks an unsolicited callback; any
    /// other id answers a request. Most checks below only update native state and then fall
    /// through, so one callback can update a service and still reach the page. Returns false when a
    /// callback has no subscriber or when an exception is thrown.
    /// </summary>
    public bool HandleJsResponse(string method, string response, long queryId, int errorCode, string? requestParamsJson = null)
    {
        try
        {
            _log.Debug($"HandleJsResponse method={method} id={queryId}");
            if (IsSmartShareMethod(method))
            {
                // The request parameters are added to the log only when they are known. The
                // response passes through RpcLogSanitizer before it is logged.
                var requestSnapshot = requestParamsJson is null
                    ? string.Empty
                    : $" params_len={requestParamsJson.Length} params={requestParamsJson}";
                _log.Debug(
                    $"[js -> native  response 3] SmartShare Host response raw " +
                    $"method={method} id={queryId}{requestSnapshot} " +
                    $"response_len={response.Length} " +
                    $"response={RpcLogSanitizer.RedactReceiveDirectoryPayload(response)}");
            }
            // Cookie events are handled on the native side and returned early, so they are never
            // posted to the page.
            if (IsCookieEventMethod(method))
            {
                HandleCookiesEvent(method, response);
                return true;
            }

            // Login changes arrive as callbacks with id -1, while a logout result answers a
            // request, hence the opposite id tests.
            if (queryId == -1 &&
                method == "register_login_changed")
            {
                AccountService.Instance.HandleLoginStateChanged(response);
            }

            if (queryId != -1 &&
                method == "request_logout")
            {
                AccountService.Instance.HandleLogoutResponse(response);
            }

            if (queryId == -1 &&
                method == "iot.RegisterEventCallback")
            {
                UpdateIotBindStateFromCallback(response);
            }

            if (queryId == -1 &&
                method == "lyra.remotecontrol.Callback")
            {
                UpdateRemoteControlStateFromCallback(response);
            }

            // Remote-control state comes from the request parameters, not from the reply, and only
            // when the reply reports success. For example, a successful reply to a request that
            // turned control off calls SetEnabled(false).
            if (method == "lyra.remotecontrol.set.control" &&
                IsSuccessfulResponse(response) &&
                TryReadRemoteControlEnabled(requestParamsJson, out var localRemoteControlEnabled))
            {
                RemoteService.Instance.SetEnabled(localRemoteControlEnabled);
            }

            // When this method reports that it handled a performance-mode event, nothing below
            // runs, including posting to the page.
            if (HandlePerformanceModeEvent(method, response, queryId))
                return true;

            // The portrait and noise-suppression callbacks are forwarded to their services and
            // then still reach the page subscribers below.
            if (queryId == -1 &&
                method == "register_center_portrait_change")
            {
                PortraitCenterService.Instance.HandleStateChanged(response);
            }

            if (queryId == -1 &&
                method == "register_ai_noise_canceling_mode_change")
            {
                NoiseSuppressionRpcService.Instance.HandleMicrophoneNoiseStateChanged(response);
            }

            if (queryId == -1 &&
                method == "register_spk_noise_canceling_mode_change")
            {
                NoiseSuppressionRpcService.Instance.HandleSpeakerNoiseStateChanged(response);
            }

            if (method == "get_rubbish_detail")
            {
                // The reassigned text replaces the response for every later step, including what
                // is finally posted to the page.
                response = RememberRubbishCleanupIconNamesAndSanitize(response);
            }
            else if (method == "get_app_list_for_function_key")
            {
                response = RememberFunctionKeyIconsAndSanitize(response);
            }

            // 磁盘空间不足提醒由 SDK 主动推送
            if (queryId == -1 &&
                method == "disk_space_percentage_notify")
            {
                // The low-disk push is shown as a native popup and then still falls through to the
                // page posting below.
                ShowDiskSpaceLowPopup(response);
            }
            // The SDK asks to close the disk space popup.
            else if (queryId == -1 &&
                     method == "close_disk_space_percentage_notify_popup")
            {
                PopWindowRouter.Instance.Close(PopupType.DiskSpaceLow);
            }

            // Both updaters check the method name themselves and return at once for unrelated
            // methods, which is why they are called for every response.
            UpdateCleanHomePageValueFromCallback(method, response);
            UpdateDriverHomePageValueFromCallback(method, response);
            // The driver popup is handled natively but is not returned early, so it also falls
            // through to the page posting.
            if (method == "popup_driver_manager")
            {
                // The driver popup is shown as a native notification.
                DriverNotificationService.HandlePopup(response);
            }

            // Terminal download callbacks use the remove-on-post path, so subscribers for these
            // two methods are dropped once the policy reports a terminal state. Non-terminal
            // progress takes the ordinary callback path below.
            if (queryId == -1 &&
                ((method == "download_app_store" &&
                  AppStoreDownloadPolicy.IsTerminal(response)) ||
                 (method == "download_replacement_assistant" &&
                  ReplacementAssistantDownloadPolicy.IsTerminal(response))))
            {
                if (PostAndRemovePersistentJsCallbackResponses(method, response))
                {
                    return true;
                }

                _log.Warn("HandleJsResponse: no subscriber for method=" + method);
                return false;
            }

            // Any other callback goes to every current subscriber; if there are none, a warning is
            // logged and false is returned.
            if (queryId == -1)
            {
                if (PostJsCallbackResponses(method, response))
                {
                    return true;
                }

                _log.Warn("HandleJsResponse: no subscriber for method=" + method);
                return false;
            }

            // A reply to a request is posted with Status 0 and the raw text wrapped as its
            // payload. The method name and request params are passed along to PostJsResponse.
            PostJsResponse(new JsResponse
            {
                Id = queryId,
                Status = 0,
                Response = CreateRawJsResponsePayload(response)
            }, method, requestParamsJson);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the routing above is logged and turned into false instead of
            // reaching the native caller.
            _log.Error(ex, "HandleJsResponse error");
        }

        return false;
    }

    /// <summary>
    /// Applies IoT events from a callback envelope with method and params. Connect, bind and unbind
    /// events update IotService and the disconnect counter, and system.resume triggers a refresh.
    /// Non-object roots and unknown methods are ignored; parse and conversion errors are logged,
    /// not thrown.
    /// </summary>
    private void UpdateIotBindStateFromCallback(string response)
    {
        try
        {
            if (JsonNode.Parse(response) is not JsonObject callbackEnvelope)
            {
                return;
            }

            var callbackMethod = callbackEnvelope["method"]?.GetValue<string>();
            _log.Info($"UpdateIotBindStateFromCallback callbackMethod={callbackMethod}");

            switch (callbackMethod)
            {
                case "iot.evt.connected":
                    // connected is read through ToString, so both the number 1 and the string "1"
                    // parse. Only 1 counts as connected, so 0 or 2 mean disconnected.
                    if (callbackEnvelope["params"]?["connected"] is not { } connectedNode ||
                        !int.TryParse(connectedNode.ToString(), out var connectedValue))
                    {
                        _log.Warn($"UpdateIotBindStateFromCallback: missing connected in response={response}");
                        break;
                    }

                    var hasConnected = connectedValue == 1;
                    IotService.Instance.SetConnectStatus(hasConnected);
                    if (hasConnected)
                    {
                        ResetIotWifiDisconnectCount();
                    }
                    else if (IotService.Instance.Uid is { } uid &&
                             uid != 0 &&
                             TryIncrementIotWifiDisconnectCount())
                    {
                        // The tip shows only while a device is bound (uid other than 0) and only
                        // on every third disconnect in a row. For example, three disconnect events
                        // with no connect between them show the tip once and restart the count.
                        ReminderTipWindow.Show(Resources.Strings.IotWifiDisconnectMessage, "ShowIotWifiDisconnectTip", WebIntent.OpenIOTSetting, _traySettingsStore, true);
                    }

                    break;
                case "iot.evt.bind":
                    if (callbackEnvelope["params"]?["uid"] is not { } uidNode ||
                        !long.TryParse(uidNode.ToString(), out var bindUid))
                    {
                        _log.Warn($"UpdateIotBindStateFromCallback: missing uid in response={response}");
                        break;
                    }

                    // Binding restarts the disconnect count, so disconnects seen before the bind
                    // do not count toward the next tip.
                    IotService.Instance.SetUid(bindUid);
                    ResetIotWifiDisconnectCount();
                    break;
                case "iot.evt.unbind":
                    // A uid of 0 is the unbound state, which also blocks the Wi-Fi disconnect tip
                    // above.
                    IotService.Instance.SetUid(0);
                    ResetIotWifiDisconnectCount();
                    break;
                case "system.resume":
                    IotService.Instance.RefreshAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Update IoT bind state from callback failed");
        }
    }

    /// <summary>
    /// A connected event with a non-blank remote_device marks the session connected and starts the
    /// tray sharing blink; a disconnected event reverses both. When TrayManager is missing, only
    /// the blink is skipped and the service state is still updated.
    /// </summary>
    private void UpdateRemoteControlStateFromCallback(string response)
    {
        try
        {
            // Uses as and null-conditional access, so a non-object root leaves callbackMethod null
            // and the switch matches no case.
            var callbackEnvelope = JsonNode.Parse(response) as JsonObject;
            var callbackMethod = callbackEnvelope?["method"]?.GetValue<string>();
            var hasParams = callbackEnvelope?["params"] is not null;
            _log.Info($"UpdateRemoteControlStateFromCallback: callbackMethod={callbackMethod}, hasParams={hasParams}, responseLength={response.Length}");

            switch (callbackMethod)
            {
                case "lyra.remotecontrol.evt.connected":
                    var remoteDevice = callbackEnvelope?["params"]?["remote_device"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(remoteDevice))
                    {
                        _log.Warn($"UpdateRemoteControlStateFromCallback: missing remote_device in response={response}");
                        break;
                    }

                    _log.Info($"UpdateRemoteControlStateFromCallback: connected event accepted, hasRemoteDevice={!string.IsNullOrWhiteSpace(remoteDevice)}, trayManagerAvailable={TrayManager.Instance is not null}");
                    RemoteService.Instance.SetConnected(remoteDevice);
                    if (TrayManager.Instance is { } trayManager)
                    {
                        trayManager.StartSharingBlink();
                    }
                    else
                    {
                        _log.Warn("UpdateRemoteControlStateFromCallback: connected event cannot start tray blink because TrayManager is unavailable");
                    }
                    break;
                case "lyra.remotecontrol.evt.disconnected":
                    _log.Info($"UpdateRemoteControlStateFromCallback: disconnected event accepted, trayManagerAvailable={TrayManager.Instance is not null}");
                    RemoteService.Instance.SetDisconnected();
                    if (TrayManager.Instance is { } trayManagerOnDisconnected)
                    {
                        trayManagerOnDisconnected.StopSharingBlink();
                    }
                    else
                    {
                        _log.Warn("UpdateRemoteControlStateFromCallback: disconnected event cannot stop tray blink because TrayManager is unavailable");
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Update remote control state from callback failed");
        }
    }

    /// <summary>
    /// Counts disconnects under _iotWifiDisconnectSync and returns true on every third, resetting
    /// the count to 0. Trace: events 1 and 2 return false, event 3 resets and returns true, and
    /// event 4 starts again at 1.
    /// </summary>
    private bool TryIncrementIotWifiDisconnectCount()
    {
        lock (_iotWifiDisconnectSync)
        {
            _iotWifiDisconnectCount++;
            _log.Debug($"IoT Wi-Fi disconnect count={_iotWifiDisconnectCount}/{3}");
            if (_iotWifiDisconnectCount < 3)
            {
                return false;
            }
            _iotWifiDisconnectCount = 0;
            return true;
        }
    }

    /// <summary>
    /// Logs only when there was a count to clear, so repeated connect events do not fill the log.
    /// </summary>
    private void ResetIotWifiDisconnectCount()
    {
        lock (_iotWifiDisconnectSync)
        {
            if (_iotWifiDisconnectCount == 0)
            {
                return;
            }
            _iotWifiDisconnectCount = 0;
            _log.Info("IoT Wi-Fi disconnect count reset: network restored");
        }
    }

    /// <summary>
    /// Maps clean-related replies to a home-page state and value. A scan reply that carries a
    /// readable scan_stage is saved only at stage 1 or 2. A scan reply without one is saved like
    /// detail and cleanup replies.
    /// </summary>
    private void UpdateCleanHomePageValueFromCallback(string method, string response)
    {
        if (method != "scan_rubbish" &&
            method != "get_rubbish_detail" &&
            method != "clean_rubbish")
        {
            return;
        }

        try
        {
            // UnreachableException marks that the guard above has already ruled out every other
            // method.
            var cleanOperation = method switch
            {
                "scan_rubbish" =>
                    CleanHomePageOperation.Scan,
                "get_rubbish_detail" =>
                    CleanHomePageOperation.RubbishDetail,
                "clean_rubbish" =>
                    CleanHomePageOperation.Cleanup,
                _ => throw new UnreachableException()
            };
            if (!CleanHomePageResponseParser.TryParse(
                    cleanOperation,
                    response,
                    out var state,
                    out var value))
            {
                return;
            }

            if (method == "scan_rubbish" &&
                TryReadCleanScanStage(response, out var scanStage))
            {
                if (scanStage is 1 or 2)
                {
                    // The running flag is cleared, and at stage 2 the finished signal is
                    // completed, both under _businessCallbackRegistrationSync. TrySetResult does
                    // nothing on a signal that is already completed, and the null-conditional
                    // skips a missing signal.
                    _cleanHomePageValueStore.Save(state, value);
                    lock (_businessCallbackRegistrationSync)
                    {
                        Interlocked.Exchange(ref _rubbishScanRunning, 0);
                        if (scanStage == 2)
                        {
                            // Stage 2 ends the rubbish scan.
                            _rubbishScanFinishedSignal?.TrySetResult(true);
                        }
                    }
                }

                // Any other stage, such as 0 or 3, returns here without saving.
                return;
            }

            _cleanHomePageValueStore.Save(state, value);
            _log.Info($"Clean home page value updated: state={state}, value={value}");
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Update clean home page value from callback failed");
        }
    }

    /// <summary>
    /// Reads data.scan_stage as an int. It returns false for invalid JSON, a missing node or a
    /// non-integer value, and stage stays 0 in that case.
    /// </summary>
    private static bool TryReadCleanScanStage(string response, out int stage)
    {
        stage = 0;
        try
        {
            using var document = JsonDocument.Parse(response);
            return document.RootElement.TryGetProperty("data", out var data) &&
                   data.TryGetProperty("scan_stage", out var scanStageNode) &&
                   scanStageNode.TryGetInt32(out stage);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Handles three driver flows. repair_driver items feed the repair accumulator and may show a
    /// summary. scan_drivers items feed the scan accumulator. register_stage_change drives the scan
    /// start, scan end and repair end. Only scan items and stage changes write the home-page store.
    /// </summary>
    private void UpdateDriverHomePageValueFromCallback(string method, string response)
    {
        if (method == "repair_driver")
        {
            if (TryReadDriverRepairItem(
                    response,
                    out var hardwareId,
                    out var driverStatus,
                    out var autoRestart))
            {
                // Observe returns a summary only when the accumulator has one ready;
                // ShowDriverOptimizationSummary ignores null.
                var summary = _driverHomePageRepairAccumulator.Observe(hardwareId, driverStatus, autoRestart);
                _log.Info(
                    $"Driver optimization item result: hardware_id={hardwareId}, " +
                    $"driver_status={driverStatus}, " +
                    $"auto_restart={autoRestart?.ToString() ?? "unknown"}, " +
                    $"separately_handled={DriverHomePageRepairAccumulator.IsSeparatelyHandledStatus(driverStatus)}");
                ShowDriverOptimizationSummary(summary);
            }

            return;
        }
        // Only stage changes and scan progress update the home page entry.
        if (method != "register_stage_change" &&
            method != "scan_drivers")
        {
            return;
        }

        try
        {
            DriverHomePageState state = default;
            long value = default;
            DriverRepairSummary? summaryOnComplete = null;
            if (method == "scan_drivers")
            {
                // Accumulate per-item progress and driver_status together.
                if (!TryReadDriverScanItem(response, out var progress, out var driverStatus, out var scanHardwareId))
                {
                    return;
                }

                // The accumulator decides when a scan item yields a state worth saving. When it
                // returns false, the store is left untouched.
                if (!_driverHomePageScanAccumulator.Observe(
                        scanHardwareId,
                        progress,
                        driverStatus,
                        IsDriverIssue(driverStatus),
                        out state,
                        out value))
                {
                    return;
                }
            }
            else
            {
                if (!DriverHomePageResponseParser.TryParse(response, out state, out value))
                {
                    return;
                }

                // At ScanEnd the parsed value is replaced by the accumulated one, and nothing is
                // saved when TryComplete fails.
                if (state == DriverHomePageState.ScanEnd)
                {
                    // Keep the previous scan value unless the scan completed.
                    if (!_driverHomePageScanAccumulator.TryComplete(out value))
                    {
                        return;
                    }
                }
                else if (state == DriverHomePageState.RepairEnd)
                {
                    // Finalize one summary per repair batch; the home page value is kept.
                    var repairOperationCount = _driverHomePageRepairAccumulator.Complete(out summaryOnComplete);
                    _log.Info(
                        $"Driver optimization batch finalized: registry_total={repairOperationCount}, " +
                        $"summary_published={summaryOnComplete is not null}");
                    ShowDriverOptimizationSummary(summaryOnComplete);
                    return;
                }
                else if (state == DriverHomePageState.Scanning)
                {
                    // Scanning starts a new run in the scan accumulator and resets the repair
                    // accumulator before the Scanning state is saved.
                    _driverHomePageScanAccumulator.Begin();
                    _driverHomePageRepairAccumulator.Reset();
                }
            }

            // Reached for accepted scan items, for ScanEnd with a completed value, for Scanning
            // and for any other parsed stage; RepairEnd has already returned.
            _driverHomePageValueStore.Save(state, value);
            _log.Info($"Driver home page value updated: state={state}, value={value}");
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Update driver home page value from callback failed");
        }
    }

    private void ShowDriverOptimizationSummary(DriverRepairSummary? summary)
    {
        // Null means there is no batch summary, so nothing is logged or shown.
        if (summary is null)
        {
            return;
        }

        _log.Info(
            $"Driver optimization batch summary: success={summary.SuccessCount}, failed={summary.FailedCount}, " +
            $"restart_required={summary.RestartRequiredCount}, bios_pending={summary.BiosPendingCount}, " +
            $"deferred={summary.DeferredCount}");
        DriverNotificationService.ShowOptimizationCompleted(summary);
    }

    /// <summary>
    /// Requires string hardware_id and driver_status under data, and both must be non-blank.
    /// auto_restart is optional and stays null unless it is a JSON boolean. On failure the string
    /// outputs are empty, not null.
    /// </summary>
    private static bool TryReadDriverRepairItem(
        string response,
        out string hardwareId,
        out string status,
        out bool? restartRequired)
    {
        hardwareId = string.Empty;
        status = string.Empty;
        restartRequired = null;
        try
        {
            if (JsonNode.Parse(response) is not JsonObject root ||
                root["data"] is not JsonObject data ||
                data["hardware_id"] is not JsonValue hardwareValue ||
                !hardwareValue.TryGetValue<string>(out var value) ||
                data["driver_status"] is not JsonValue statusValue ||
                !statusValue.TryGetValue<string>(out var decodedStatus))
            {
                return false;
            }

            // TryGetValue<string> can give null, so ?? keeps both outputs non-null.
            hardwareId = value ?? string.Empty;
            status = decodedStatus ?? string.Empty;
            if (data["auto_restart"] is JsonValue restartValue &&
                restartValue.TryGetValue<bool>(out var restart))
            {
                restartRequired = restart;
            }

            return !string.IsNullOrWhiteSpace(hardwareId) && !string.IsNullOrWhiteSpace(status);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// progress is required and must be a long from 0 to 100 inclusive, so 101 or -1 returns false.
    /// Status and hardware id are optional.
    /// </summary>
    private static bool TryReadDriverScanItem(string response, out long progress, out string status, out string hardwareId)
    {
        progress = 0;
        status = string.Empty;
        hardwareId = string.Empty;
        try
        {
            if (JsonNode.Parse(response) is not JsonObject root ||
                root["data"] is not JsonObject data ||
                data["progress"] is not JsonValue progressValue ||
                !progressValue.TryGetValue<long>(out progress))
            {
                return false;
            }

            // A missing status or hardware id becomes an empty string instead of failing the read.
            status = data["driver_status"]?.GetValue<string>() ?? string.Empty;
            hardwareId = data["hardware_id"]?.GetValue<string>() ?? string.Empty;
            return progress is >= 0 and <= 100;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool IsDriverIssue(string status)
    {
        // These four status strings count as driver issues for the scan accumulator; any other
        // text, including an empty string, does not.
        return status is "abnormal" or "out_of_date" or "disabled" or "offline";
    }

    private static bool HasFlagEquals99(string json)
    {
        // Returns true only when the root is an object whose colorGamut is the integer 99. Blank
        // or invalid JSON, a non-number or a fractional number returns false.
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("colorGamut", out var flagEl) &&
                flagEl.ValueKind == JsonValueKind.Number &&
                flagEl.TryGetInt32(out var flagValue))
            {
                return flagValue == 99;
            }
        }
        catch (JsonException) { }
        return false;
    }
}
