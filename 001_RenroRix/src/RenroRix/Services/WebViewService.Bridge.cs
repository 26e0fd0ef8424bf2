using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Logging;
using RenroRix.MeetingAssistant;
using RenroRix.Notifications;
using RenroRix.Popups;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;
using RenroRix.WebView;

namespace RenroRix.Services;

/// <summary>
/// WebViewService: sending to the page, the business callback pipe that the PC business, IoT and remote-control
/// services push their events to, and the routing of requests to the SmartShare host.
/// </summary>
internal partial class WebViewService : IWebViewService
{
    private static readonly AppLogger _log = AppLog.For<WebViewService>();
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly SemaphoreSlim _rpcSemaphore = new(4, 4);
    private static readonly SemaphoreSlim _rpcSvrcSemaphore = new(1, 1);
    private static readonly SemaphoreSlim _rpcSmartShareSemaphore = new(4, 4);
    private static readonly SemaphoreSlim _rpcPerformanceModeSemaphore = new(1, 1);
    private static readonly SemaphoreSlim _rpcMiServiceRepairSemaphore = new(1, 1);

    private static readonly TimeSpan DefaultRpcTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SvrcRpcTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SmartShareRpcTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan IotRpcTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RemoteControlRpcTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PerformanceModeRpcTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan PcInfoRpcTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StartupScanRpcTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan LoginRpcTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan DownloadableAppInstallRpcTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SmartSharePowerSaveModeSyncTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SmartSharePowerSaveModeInitialRetryDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SmartSharePowerSaveModeMaxRetryDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RubbishScanStopTimeout = TimeSpan.FromSeconds(3);

    private const string BusinessCallbackRegisterMethod = "register_ui_business_callback";
    private const string IotRegisterEventCallbackMethod = "iot.RegisterEventCallback";
    private const string RemoteControlRegisterEventCallbackMethod = "lyra.remotecontrol.Callback";
    private const string ApplicationSideActionEventMethod = "applicationSideAction.execute";
    private const int BusinessCallbackRegistrationAttempts = 3;

    // ---- sending to the page ----

    private void SendResponseToJs(JsResponse rsp, string? method = null, string? requestParamsJson = null)
    {
        var json = JsonSerializer.Serialize(rsp, _jsonOptions);
        var coreWebView2 = _coreWebView2;
        if (coreWebView2 == null)
        {
            _log.Warn($"SendResponseToJs skipped: CoreWebView2 not initialized, id={rsp.Id}, method={method}");
            return;
        }

        if (method != null && IsSmartShareMethod(method))
        {
            _log.Debug($"[native -> js] SmartShare response method={method} id={rsp.Id} response={RpcLogSanitizer.RedactReceiveDirectoryPayload(json)}");
        }
        else
        {
            _log.Debug($"[Native→JS] id={rsp.Id} status={rsp.Status} method={method} resp={Truncate(json, 200)}");
        }

        coreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>Posts the response to every subscriber of the method (wildcards included); one-shot ids are used up.</summary>
    private bool PostJsCallbackResponses(string method, string response)
    {
        if (!_jsCallbackManager.GetId(method, out var ids) || ids == null)
        {
            return false;
        }

        foreach (var id in ids)
        {
            PostJsResponse(new JsResponse { Id = id, Status = 0, Response = CreateRawJsResponsePayload(response) }, method);
        }

        return true;
    }

    /// <summary>Posts a terminal response to the method's persistent subscribers and ends their subscriptions.</summary>
    private bool PostAndRemovePersistentJsCallbackResponses(string method, string response)
    {
        if (!_jsCallbackManager.TakeExactPersistentIds(method, out var ids) || ids == null)
        {
            return false;
        }

        foreach (var id in ids)
        {
            PostJsResponse(new JsResponse { Id = id, Status = 0, Response = CreateRawJsResponsePayload(response) }, method);
        }

        return true;
    }

    private static string Truncate(string value, int maxLength)
    {
        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }

    // ---- business callback pipe ----

    private void StartBusinessCallback()
    {
        lock (_businessCallbackServerSync)
        {
            _businessCallbackStopping = false;
            if (_callbackServer != null)
            {
                return;
            }

            _callbackServer = new UiBusinessCallbackServer(OnBusinessCallbackEvent);
            _callbackServer.Start();
            _callbackRegistrationCts = new CancellationTokenSource();
        }
    }

    internal void StopBusinessCallback()
    {
        UiBusinessCallbackServer? server;
        lock (_businessCallbackServerSync)
        {
            _businessCallbackStopping = true;
            server = _callbackServer;
            _callbackServer = null;
            _callbackRegistrationCts?.Cancel();
            _callbackRegistrationCts?.Dispose();
            _callbackRegistrationCts = null;
            _callbackRegistered = false;
            _iotRegisterEventCallbackRegistered = false;
            _remoteControlRegisterEventCallbackRegistered = false;
        }

        server?.Dispose();
    }

    private Task WaitForBusinessCallbackRegistrationAsync(CancellationToken cancellationToken)
    {
        return EnsureBusinessCallbackRegistrationAsync().WaitAsync(cancellationToken);
    }

    /// <summary>Registers the callback pipe with the business service once; a failed registration is tried again by the next caller.</summary>
    private Task EnsureBusinessCallbackRegistrationAsync()
    {
        StartBusinessCallback();
        lock (_businessCallbackRegistrationSync)
        {
            if (_callbackRegistered)
            {
                return Task.CompletedTask;
            }

            if (Interlocked.CompareExchange(ref _callbackRegistrationInFlight, 1, 0) != 0 && _businessCallbackRegistrationTask != null)
            {
                return _businessCallbackRegistrationTask;
            }

            _businessCallbackRegistrationTask = RegisterBusinessCallbackAsync();
            return _businessCallbackRegistrationTask;
        }
    }

    private async Task RegisterBusinessCallbackAsync()
    {
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                var (endpoint, token) = GetCallbackEndpoint();
                try
                {
                    if (await RegisterCallbackEndpointAsync("mi_pc_business_thrift", BusinessCallbackRegisterMethod, endpoint, DefaultRpcTimeout, token).ConfigureAwait(false))
                    {
                        _callbackRegistered = true;
                        _log.Info($"Business callback registered: endpoint={endpoint}, attempt={attempt}");
                        return;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException && attempt < BusinessCallbackRegistrationAttempts)
                {
                    _log.Warn($"Business callback registration attempt {attempt} failed: {AppLog.MaskMessage(ex.Message)}");
                }

                if (attempt >= BusinessCallbackRegistrationAttempts)
                {
                    throw new InvalidOperationException("Business callback registration failed");
                }

                await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), token).ConfigureAwait(false);
            }
        }
        finally
        {
            Volatile.Write(ref _callbackRegistrationInFlight, 0);
        }
    }

    private void EnsureIotRegisterEventCallbackRegistration()
    {
        if (_iotRegisterEventCallbackRegistered || Interlocked.Exchange(ref _iotRegisterEventCallbackRegistrationInFlight, 1) != 0)
        {
            return;
        }

        StartBusinessCallback();
        ObserveBackgroundTask(RegisterSideCallbackAsync(
            "mi_pc_iot_thrift",
            IotRegisterEventCallbackMethod,
            IotRpcTimeout,
            () => _iotRegisterEventCallbackRegistered = true,
            () => Volatile.Write(ref _iotRegisterEventCallbackRegistrationInFlight, 0)), "IoT callback registration");
    }

    private void EnsureRemoteControlRegisterEventCallbackRegistration()
    {
        if (_remoteControlRegisterEventCallbackRegistered || Interlocked.Exchange(ref _remoteControlRegisterEventCallbackRegistrationInFlight, 1) != 0)
        {
            return;
        }

        StartBusinessCallback();
        ObserveBackgroundTask(RegisterSideCallbackAsync(
            "mi_pc_remotecontrol_thrift",
            RemoteControlRegisterEventCallbackMethod,
            RemoteControlRpcTimeout,
            () => _remoteControlRegisterEventCallbackRegistered = true,
            () => Volatile.Write(ref _remoteControlRegisterEventCallbackRegistrationInFlight, 0)), "remote control callback registration");
    }

    private async Task RegisterSideCallbackAsync(string service, string method, TimeSpan timeout, Action registered, Action done)
    {
        try
        {
            var (endpoint, token) = GetCallbackEndpoint();
            if (await RegisterCallbackEndpointAsync(service, method, endpoint, timeout, token).ConfigureAwait(false))
            {
                registered();
                _log.Info($"Callback registered: service={service}, method={method}, endpoint={endpoint}");
            }
            else
            {
                _log.Warn($"Callback registration rejected: service={service}, method={method}");
            }
        }
        finally
        {
            done();
        }
    }

    private (string Endpoint, CancellationToken Token) GetCallbackEndpoint()
    {
        lock (_businessCallbackServerSync)
        {
            if (_callbackServer == null || _callbackRegistrationCts == null)
            {
                throw new OperationCanceledException("Business callback server stopped");
            }

            return (_callbackServer.Endpoint, _callbackRegistrationCts.Token);
        }
    }

    private static async Task<bool> RegisterCallbackEndpointAsync(string service, string method, string endpoint, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCts.CancelAfter(timeout);
        using var client = new UiBusinessRpcClient(service);
        var response = await client.InvokeJsonAsync(
            method,
            new JsonObject { ["endpoint"] = endpoint }.ToJsonString(),
            timeoutCts.Token).ConfigureAwait(false);
        return IsSuccessfulResponse(response);
    }

    /// <summary>An event of the business, IoT or remote-control service: {"method": m, "params": response}.</summary>
    private void OnBusinessCallbackEvent(string eventJson)
    {
        if (_businessCallbackStopping)
        {
            return;
        }

        try
        {
            var root = JsonNode.Parse(eventJson) as JsonObject;
            var method = root?["method"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(method))
            {
                _log.Warn("Business callback event without method ignored");
                return;
            }

            var response = root!["params"]?.ToJsonString() ?? "{}";
            _log.Debug($"Business callback event method={method} payload_len={response.Length}");
            if (method == ApplicationSideActionEventMethod)
            {
                ObserveBackgroundTask(_applicationSideActionService.HandleExecuteActions(response), "application side action");
                return;
            }

            if (method == "register_hdr_enabled_status")
            {
                lock (_hdrEnabledStatusSync)
                {
                    _lastHdrEnabledStatusResponse = response;
                }

                if (EyeProtectionProtocol.ParseHdrState(response).IsEnabled is { } hdrEnabled)
                {
                    HdrEnabledStatusChanged?.Invoke(hdrEnabled);
                }
            }

            if (VoiceprintRecordingPolicy.IsNativeOnlyBusinessEvent(method))
            {
                if (VoiceprintRecordingService.Instance.ShouldHandleBusinessEvent(method))
                {
                    VoiceprintRecordingService.Instance.HandleBusinessEvent(method, response);
                }

                return;
            }

            HandleJsResponse(method, response, DefaultQueryId, 0);
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Business callback event handling failed");
        }
    }

    // ---- SmartShare routing ----

    private static bool IsSmartShareMethod(string? method)
    {
        return method != null && method.StartsWith(SmartShareMethodPrefix, StringComparison.Ordinal);
    }

    /// <summary>smartshare.&lt;feature&gt;.event.&lt;name&gt; (or a pattern ending in *): events that the host pushes.</summary>
    private static bool IsSmartShareEventSubscriptionMethod(string method)
    {
        return IsSmartShareMethod(method) && (method.Contains(".event.", StringComparison.Ordinal) || method.EndsWith('*'));
    }

    /// <summary>Events that the program raises itself about the host.</summary>
    private static bool IsLocalSmartShareEventSubscriptionMethod(string method)
    {
        return string.Equals(method, SmartShareHostStateChangedMethod, StringComparison.Ordinal);
    }

    private static bool IsPinnedDeviceRequest(string method)
    {
        return method.StartsWith("smartshare.devicepin.", StringComparison.Ordinal) && !IsSmartShareEventSubscriptionMethod(method);
    }

    /// <summary>The host takes a params object: a JSON text sent as a string is unwrapped, nothing becomes {}.</summary>
    private static string NormalizeSmartShareParams(string method, string paramsJson)
    {
        try
        {
            var node = JsonNode.Parse(paramsJson);
            if (node is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
            {
                node = JsonNode.Parse(text);
            }

            return node is JsonObject or JsonArray ? node.ToJsonString() : "{}";
        }
        catch (JsonException)
        {
            _log.Warn($"SmartShare params of {method} are not JSON; sending {{}}");
            return "{}";
        }
    }

    private static async Task<string> DispatchSmartShareRpcAsync(string method, string paramsJson, CancellationToken cancellationToken)
    {
        var smartShare = SmartShareService.Instance;
        if (!smartShare.IsConnected)
        {
            await smartShare.ConnectAsync(null, (int)SmartShareRpcTimeout.TotalSeconds, cancellationToken).ConfigureAwait(false);
        }

        // Miracast start/switch/stop/cancel go through the runtime so that the TV card and popups follow them.
        if (MiracastRuntimeService.IsOperationMethod(method))
        {
            return await MiracastRuntimeService.Instance.InvokeOperationResultRawAsync(method, paramsJson, cancellationToken).ConfigureAwait(false);
        }

        return await smartShare.InvokeRawAsync(method, paramsJson, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The host pushes its events through the program's SmartShare callback: connected, the subscription is answered.</summary>
    private async Task EnsureSmartShareCallbackRegistrationAsync(string method, long queryId, string paramsJson)
    {
        try
        {
            var smartShare = SmartShareService.Instance;
            if (!smartShare.IsConnected)
            {
                using var timeout = new CancellationTokenSource(SmartShareRpcTimeout);
                await smartShare.ConnectAsync(null, (int)SmartShareRpcTimeout.TotalSeconds, timeout.Token).ConfigureAwait(false);
            }

            PostJsResponse(new JsResponse
            {
                Id = queryId,
                Status = 0,
                Response = new JsResponseContext
                {
                    Code = 0,
                    Message = "SmartShare event subscribed",
                    Data = new JsonObject { ["subscribed"] = true, ["method"] = method }
                }
            }, method, paramsJson);
        }
        catch (Exception ex)
        {
            _log.Warn($"SmartShare event subscription failed: method={method}, error={AppLog.MaskMessage(ex.Message)}");
            _jsCallbackManager.RemoveId(queryId);
            PostJsResponse(new JsResponse
            {
                Id = queryId,
                Status = -1,
                Response = new JsResponseContext { Code = -1, Data = new JsonObject(), Message = "SmartShare 服务未连接" }
            }, method, paramsJson);
        }
    }

    // ---- events handled in the program ----

    /// <summary>Subscriptions that the program feeds itself: no request goes to a host.</summary>
    private static bool IsUiEventSubscriptionMethod(string method)
    {
        return method is "set_clean_home_page_value" or "register_window_active_change" or "register_hdr_enabled_status";
    }

    private static bool IsCookieEventMethod(string method)
    {
        return method is "set_login_cookies" or "delete_login_cookies";
    }

    /// <summary>Performance-mode and power events reach their prompts; the prompt requests themselves stop here.</summary>
    private bool HandlePerformanceModeEvent(string method, string response, long queryId)
    {
        if (queryId != DefaultQueryId)
        {
            return false;
        }

        switch (method)
        {
            case "first_popup_powersave":
                FirstPowerSaveNotificationService.HandleSdkFirstPopup(response);
                return true;
            case "close_first_popup_powersave":
                FirstPowerSaveNotificationService.HandleSdkCloseFirstPopup();
                return true;
            case "popup_PowerRemove_manager":
                if (_powerRemoveNotificationPolicy.ObserveSdkPopup())
                {
                    PowerRemoveNotificationService.Show();
                }
                return true;
            case "interconnect_power_save_mode_popup":
                PowerSaveOpenedNotificationService.Show();
                return true;
            case "battery_no_original_popup":
                BatteryNotOriginalNotificationService.HandlePopup(response);
                return true;
            case "register_workLoad_mode_change" when PerformanceModeProtocol.TryParseMode(response, out var mode):
                FirstPowerSaveNotificationService.HandleModeChanged(mode);
                PowerSaveOpenedNotificationService.HandleModeChanged(mode);
                if (_powerRemoveNotificationPolicy.ObserveMode(mode, DateTimeOffset.UtcNow))
                {
                    PowerRemoveNotificationService.Show();
                }
                if (_lowBatteryNotificationPolicy.ObserveMode(mode))
                {
                    LowBatteryNotificationService.Show();
                }
                else if (mode == PerformanceModeValue.Decepticon)
                {
                    ObserveBackgroundTask(CheckCurrentLowBatteryAsync(), "low battery check");
                }
                return false;
            case "register_ac_power_status" when PerformanceModeProtocol.TryParseAcPowerConnected(response, out var connected):
                if (_powerRemoveNotificationPolicy.ObserveAcPower(connected, DateTimeOffset.UtcNow))
                {
                    PowerRemoveNotificationService.Show();
                }
                return false;
            case "register_battery_percentage" when PerformanceModeProtocol.TryParseBatteryPercent(response, out var percent):
                if (_lowBatteryNotificationPolicy.ObserveBatteryPercent(percent))
                {
                    LowBatteryNotificationService.Show();
                }
                return false;
            default:
                return false;
        }
    }

    /// <summary>disk_space_percentage_notify {code, data:{spacenum}}: the disk-space popup.</summary>
    private static void ShowDiskSpaceLowPopup(string response)
    {
        try
        {
            using var document = JsonDocument.Parse(response);
            var data = document.RootElement.TryGetProperty("data", out var element) ? element : document.RootElement;
            PopWindowRouter.Instance.Handle(PopupType.DiskSpaceLow, data.Clone());
        }
        catch (JsonException ex)
        {
            _log.Warn(ex, "Disk space popup ignored: invalid payload");
        }
    }

    /// <summary>Asks the business service to check the disk space now; it answers with disk_space_percentage_notify when low.</summary>
    private static async Task<bool> RequestDiskSpaceReminderCheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(SvrcRpcTimeout);
            using var client = new UiBusinessRpcClient("mi_pc_business_thrift");
            return IsSuccessfulResponse(await client.InvokeJsonAsync("get_insufficient_disk_space_reminder", "{}", timeout.Token).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _log.Warn($"Disk space reminder check failed: {AppLog.MaskMessage(ex.Message)}");
            return false;
        }
    }

    private void RunAutoRunDiskSpaceReminderCheckAsync(CancellationToken cancellationToken)
    {
        ObserveBackgroundTask(_autoRunDiskSpaceReminderCoordinator.RunOnceAsync(cancellationToken), "auto-run disk space reminder check");
    }

    private void RunBatteryNotOriginalStartupCheckAsync(CancellationToken cancellationToken)
    {
        ObserveBackgroundTask(
            BatteryNotOriginalNotificationService.RunOnceAsync(
                WaitForBusinessCallbackRegistrationAsync,
                RequestBatteryNotOriginalCheckAsync,
                cancellationToken),
            "battery not original startup check");
    }

    /// <summary>Reads the IoT state (module, binding, Wi-Fi) once the business link is up; later changes come as iot.evt.* events.</summary>
    public void StartIotStateRefresh()
    {
        ObserveBackgroundTask(RefreshIotStateAsync(_backgroundServicesCts.Token), "IoT state refresh");
    }

    private async Task RefreshIotStateAsync(CancellationToken cancellationToken)
    {
        await WaitForBusinessCallbackRegistrationAsync(cancellationToken).ConfigureAwait(false);
        await IotService.Instance.RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The business service answers battery_no_original_popup through the callback when the battery is not original.</summary>
    private static async Task<bool> RequestBatteryNotOriginalCheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(DefaultRpcTimeout);
            using var client = new UiBusinessRpcClient("mi_pc_business_thrift");
            return IsSuccessfulResponse(await client.InvokeJsonAsync("get_battery_original_info", "{}", timeout.Token).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _log.Warn($"Battery original check failed: {AppLog.MaskMessage(ex.Message)}");
            return false;
        }
    }

    private static bool IsAppUpdateNotificationSuppressed()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AppUpdateNotificationRegistryPath);
            return key?.GetValue(AppUpdateDoNotRemindValueName) is int value && value == 1;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>A running rubbish scan is stopped before exit, waiting a little for its last stage.</summary>
    public async Task StopRubbishScanBeforeExitAsync()
    {
        TaskCompletionSource<bool>? finished;
        lock (_businessCallbackRegistrationSync)
        {
            if (Volatile.Read(ref _rubbishScanRunning) == 0)
            {
                return;
            }

            finished = _rubbishScanFinishedSignal;
        }

        try
        {
            using var timeout = new CancellationTokenSource(RubbishScanStopTimeout);
            using var client = new UiBusinessRpcClient("mi_pc_business_thrift");
            await client.InvokeJsonAsync("stop_scan_rubbish", "{}", timeout.Token).ConfigureAwait(false);
            if (finished != null)
            {
                await finished.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"Stop rubbish scan before exit failed: {AppLog.MaskMessage(ex.Message)}");
        }
    }
}
