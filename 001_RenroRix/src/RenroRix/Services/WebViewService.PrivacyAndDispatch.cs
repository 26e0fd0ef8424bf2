/*
 * Handles the page's privacy-agreement switch and routes page RPC calls to native back-end
 * services. A privacy request is checked by the authorization gate. It may then run a withdrawal
 * sequence, persists the choice, notifies the remote control service and answers the page; a
 * refusal can end in an application exit. RPC dispatch grants foreground-window rights, ensures
 * event callbacks are registered, limits concurrency through a per-method semaphore under a
 * per-method timeout, calls SmartShare or a named thrift service, then post-processes and posts
 * the response. Startup-item and accelerate responses feed the home page accelerate observer with
 * a sequence taken before each call, and small JSON helpers read switch parameters and success
 * codes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using RenroRix.Popups;
using RenroRix.Interop;
using RenroRix.Logging;
using RenroRix.Settings;
using RenroRix.WebView;
using RenroRix.Services.SmartShare;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace RenroRix.Services;

internal partial class WebViewService : IWebViewService
{
    /// <summary>
    /// Parses and validates btn_switch, then asks the gate whether this source may make the change.
    /// A withdrawal runs only when an accepted agreement is turned off; after that the choice is
    /// persisted and the page is notified and answered. Any exception inside answers with status
    /// -1. The finally block always ends a started withdrawal, and it requests the exit when an
    /// authorized refusal decided to exit.
    /// </summary>
    private async Task HandleSetPrivacyEnabledAsync(JsMessage msg, string source)
    {
        // Stays null until btn_switch parses, so the error reply can tell a failed withdrawal
        // (false) from any other failure (null or true).
        bool? accepted = null;
        // Flags read by the finally block: only an authorized update may exit, and only a started
        // withdrawal is ended and may be counted down.
        var updateAuthorized = false;
        var exitAfterRefusal = false;
        var privacyWithdrawalStarted = false;
        try
        {
            JsonElement p;
            try
            {
                // Missing or non-element params become a JsonException so they reach the shared
                // error reply below.
                if (msg.Request?.Params is not JsonElement)
                {
                    throw new JsonException("missing params");
                }

                p = (JsonElement)msg.Request!.Params!;
                var request = JsonSerializer.Deserialize<SetPrivacyEnabledRequest>(p, _jsonOptions);
                // A null request or any other value, e.g. btn_switch=2, is rejected before the
                // gate is consulted.
                if (request?.BtnSwitch is not (0 or 1))
                {
                    throw new JsonException("btn_switch must be 0 or 1");
                }
                accepted = request.BtnSwitch == 1;
                var currentlyAccepted = _privacySettingsStore.IsCurrentVersionAccepted();
                // The gate gets the source, the wanted value and the current state. A rejection
                // answers with the authorization error and returns with both flags false, so
                // finally does nothing.
                updateAuthorized = _privacyAuthorizationGate.TryAuthorizeUpdate(source, accepted.Value, currentlyAccepted);
                if (!updateAuthorized)
                {
                    _log.Warn($"Privacy agreement update rejected: accepted={accepted}, source={PrivacyAuthorizationGate.FormatSourceForLog(source)}");
                    PostPrivacyAuthorizationError(msg.Id);
                    return;
                }
                // Withdrawal runs only when turning off an agreement currently accepted. A refusal
                // by a user who never accepted goes straight to persisting false.
                if (!accepted.Value && currentlyAccepted)
                {
                    // Only one withdrawal may run at a time. A second one fails here before
                    // privacyWithdrawalStarted is set, so its finally cannot end the first one's
                    // withdrawal.
                    if (!_privacyAuthorizationGate.TryBeginWithdrawal())
                    {
                        throw new InvalidOperationException("隐私协议正在撤销");
                    }
                    privacyWithdrawalStarted = true;
                    // Raised here and lowered in finally, unless the app is about to exit after
                    // the refusal.
                    Interlocked.Increment(ref _activePrivacyWithdrawalCount);
                    // These steps are mandatory: a false result throws, skipping persistence so
                    // the agreement stays accepted.
                    if (!await _privacySettingsStore.CanWithdrawAsync().ConfigureAwait(false))
                    {
                        throw new InvalidOperationException("网络不可用，无法撤销隐私协议");
                    }
                    _log.Info("Privacy agreement withdrawal: disabling MiCont runtime");
                    if (!await SmartShareService.Instance.DisableMiContRuntimeAsync().ConfigureAwait(false))
                    {
                        throw new InvalidOperationException("互联运行时禁用失败");
                    }
                    _log.Info("Privacy agreement withdrawal: MiCont runtime disabled");
                    _log.Info("Privacy agreement withdrawal: clearing local pinned devices");
                    // Clearing pinned devices is best effort: a false result or an exception is
                    // only logged and the withdrawal continues.
                    try
                    {
                        if (await SmartShareService.Instance.ClearLocalPinnedDevicesAsync().ConfigureAwait(false))
                        {
                            _log.Info("Privacy agreement withdrawal: local pinned devices cleared");
                        }
                        else
                        {
                            _log.Warn("Privacy agreement withdrawal: local pinned devices clear returned false");
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Warn(ex, "Privacy agreement withdrawal: local pinned devices clear RPC failed");
                    }
                    await _privacyWithdrawalCleanup.CleanupAsync().ConfigureAwait(false);
                }
                // success drives the reply status, the agreement broadcast and whether a
                // withdrawal may exit.
                var success = await _privacySettingsStore.SetAcceptedAsync(accepted.Value).ConfigureAwait(false);
                _log.Info($"Privacy agreement SDK result: accepted={accepted}, success={success}, version=v20260817");
                if (!accepted.Value)
                {
                    // On any refusal, tracking is switched off over RPC with a 5 second limit;
                    // failures are logged and leave the outcome unchanged.
                    try
                    {
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        await SmartShareService.Instance.SetEnableTrackAsync(false, timeout.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn(ex, "Privacy refusal: OneTrack disable RPC failed");
                    }
                    // If a started withdrawal persisted and the gate's CompleteWithdrawal returns
                    // true, privacy is re-allowed and accepted is stored as true again. The page
                    // gets a success reply with cancelled=true. exitAfterRefusal stays false, so
                    // finally lowers the counter and no exit happens.
                    if (privacyWithdrawalStarted && success && _privacyAuthorizationGate.CompleteWithdrawal())
                    {
                        SmartShareService.Instance.SetPrivacyAllowed(true);
                        await _privacySettingsStore.SetAcceptedAsync(true).ConfigureAwait(false);
                        PostJsResponse(new JsResponse
                        {
                            Id = msg.Id,
                            Status = 0,
                            Response = new JsResponseContext
                            {
                                Code = 0,
                                Data = new JsonObject { ["cancelled"] = true },
                                Message = string.Empty
                            }
                        });
                        return;
                    }
                    // Example: never accepted and refusing exits whatever success is, while
                    // withdrawing an accepted agreement exits only if persisting false succeeded.
                    exitAfterRefusal = !currentlyAccepted || success;
                }
                // Runs for both values; the call swallows its own failures.
                await NotifyRemoteControlPrivacyAsync(accepted.Value);
                // Acceptance side effects run before the reply: content visibility, the
                // PrivacyAccepted event, and two background tasks for the update check and for
                // queued privacy requests.
                if (accepted.Value)
                {
                    await ApplyPrivacyContentVisibilityAsync();
                    PrivacyAccepted?.Invoke();
                    ObserveBackgroundTask(
                        RequestStartupCheckUpdateAsync(),
                        "startup check update after MiService privacy accepted");
                    ObserveBackgroundTask(
                        DispatchPendingPrivacyRequestsAfterBusinessReadyAsync(),
                        "pending privacy requests after business ready");
                }
                // The context is serialized and parsed back into a JsonNode for Response; a failed
                // save gives status and code -1 with an error message.
                var response = JsonSerializer.Serialize(new JsResponseContext
                {
                    Code = success ? 0 : -1,
                    Data = new JsonObject(),
                    Message = success ? string.Empty : "隐私 SDK 更新失败"
                });
                PostJsResponse(new JsResponse
                {
                    Id = msg.Id,
                    Status = success ? 0 : -1,
                    Response = JsonNode.Parse(response)
                });
                // The agreement status broadcast goes out only when the store accepted the change.
                if (success)
                {
                    PostPrivacyAgreementStatus(accepted.Value);
                }
            }
            catch (Exception ex)
            {
                _log.Warn(ex, $"HandleSetPrivacyEnabled failed, id={msg.Id}");
                // Re-applied so the page reflects whatever state remains after the failure.
                await ApplyPrivacyContentVisibilityAsync();
                PostJsResponse(new JsResponse
                {
                    Id = msg.Id,
                    Status = -1,
                    Response = new JsResponseContext
                    {
                        Code = -1,
                        Message = accepted == false ? "隐私协议撤销失败" : "隐私协议状态保存失败"
                    }
                });
            }
        }
        finally
        {
            // EndWithdrawal pairs with the successful TryBeginWithdrawal and runs even after
            // CompleteWithdrawal or an exception.
            if (privacyWithdrawalStarted)
            {
                _privacyAuthorizationGate.EndWithdrawal();
                if (!exitAfterRefusal)
                {
                    Interlocked.Decrement(ref _activePrivacyWithdrawalCount);
                }
            }
            // Exit is requested only after the cleanup above, and only for an authorized request.
            if (updateAuthorized && exitAfterRefusal)
            {
                RequestExitAfterPrivacyRefused();
            }
        }
    }

    /// <summary>
    /// 通知远程控制服务隐私协议状态：同意发 agree，撤销发 withdraw。
    /// </summary>
    private async Task NotifyRemoteControlPrivacyAsync(bool accepted)
    {
        var method = accepted
            ? "lyra.privacypolicy.agree"
            : "lyra.privacypolicy.withdraw";
        // Best effort: each call makes a new client with RemoteControlRpcTimeout and sends an
        // empty object body. Any failure is logged and swallowed, so the privacy flow continues.
        try
        {
            using var timeoutCts = new CancellationTokenSource(RemoteControlRpcTimeout);
            using var remoteControlRpcClient = new UiBusinessRpcClient("mi_pc_remotecontrol_thrift");
            await remoteControlRpcClient.InvokeJsonAsync(method, "{}", timeoutCts.Token).ConfigureAwait(false);
            _log.Info("Remote control privacy command sent: method=" + method);
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Remote control privacy command failed: method=" + method);
        }
    }

    /// <summary>
    /// Reply for a request the gate rejected, sent with the original message id and status -1.
    /// </summary>
    private void PostPrivacyAuthorizationError(long id)
    {
        PostJsResponse(new JsResponse
        {
            Id = id,
            Status = -1,
            Response = new JsResponseContext
            {
                Code = -1,
                Message = "隐私授权请求无效或已过期"
            }
        });
    }

    /// <summary>
    /// The exit is queued on the application dispatcher with BeginInvoke, so it runs later on the
    /// UI thread. It uses the _privacyRefused delegate when set, otherwise Application.Shutdown.
    /// With no current application or dispatcher nothing is queued.
    /// </summary>
    private void RequestExitAfterPrivacyRefused()
    {
        _log.Info("Privacy agreement refused; exiting application");
        var app = System.Windows.Application.Current;
        var dispatcher = app?.Dispatcher;
        if (dispatcher != null)
        {
            dispatcher.BeginInvoke(_privacyRefused ?? app!.Shutdown);
        }
    }

    /// <summary>
    /// Sends {"agree": accepted} with code 0 to callbacks registered under register_privacy_agree
    /// rather than to a request id.
    /// </summary>
    private void PostPrivacyAgreementStatus(bool accepted)
    {
        var response = JsonSerializer.Serialize(new JsResponseContext
        {
            Code = 0,
            Data = new JsonObject
            {
                ["agree"] = accepted
            },
            Message = string.Empty
        });
        PostJsCallbackResponses(
            "register_privacy_agree",
            response);
    }

    /// <summary>
    /// Waits without cancellation for business callback registration plus another 500 ms, then
    /// dispatches pending privacy requests. The dispatch sits in finally so it still runs if the
    /// wait fails, and each phase's failure is only logged.
    /// </summary>
    private async Task DispatchPendingPrivacyRequestsAfterBusinessReadyAsync()
    {
        try
        {
            await WaitForBusinessCallbackRegistrationAsync(CancellationToken.None).ConfigureAwait(false);
            await Task.Delay(500).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "DispatchPendingPrivacyRequestsAfterBusinessReadyAsync: wait business ready failed");
        }
        finally
        {
            try
            {
                DispatchPendingPrivacyRequests();
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "DispatchPendingPrivacyRequestsAfterBusinessReadyAsync: dispatch failed");
            }
        }
    }

    /// <summary>
    /// Runs one page RPC end to end. Preparation grants foreground rights and registers event
    /// callbacks. The call then runs under the method's semaphore and timeout and goes to
    /// SmartShare or a thrift service; the response is post-processed and posted. Persistent
    /// replies use id -1. With deferredCallback the callback id is removed unless the response was
    /// not yet the expected one.
    /// </summary>
    private async Task DispatchRpcAsync(
        string method,
        string paramsJson,
        long queryId,
        bool persistent,
        bool deferredCallback = false)
    {
        // Failures in this block, including the foreground grants and eye protection memory, are
        // logged and do not stop the call.
        try
        {
            // set_screen_gamut grants only when HasFlagEquals99 accepts the params; the
            // display-settings method is the one compared case-insensitively.
            if (string.Equals(method, "set_screen_gamut", StringComparison.Ordinal)
                && HasFlagEquals99(paramsJson))
            {
                ForegroundWindowPermissionService.AllowBratelixHostSetForegroundWindow();
            }
            else if (string.Equals(method, SmartShareOpenDisplaySettingsMethod, StringComparison.OrdinalIgnoreCase))
            {
                ForegroundWindowPermissionService.AllowLansaRaHostSetForegroundWindow();
            }
            if (string.Equals(method, "set_eye_protection_type", StringComparison.Ordinal))
            {
                // The requested type is recorded before the call so a later
                // get_eye_protection_type response can be restored from it.
                EyeProtectionTypeMemory.RecordFromRequest(paramsJson);
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Foreground window allow failed");
        }
        // Install and open methods get their foreground grant before the call, so the launched
        // window may take the foreground.
        if (method == "install_remote_control" || method == "install_app_store"
            || method == "install_replacement_assistant" || method == "open_replacement_assistant")
        {
            ForegroundWindowPermissionService.AllowBratelixHostSetForegroundWindow();
        }
        else if (method == "open_remote_control")
        {
            ForegroundWindowPermissionService.AllowRemoteControlSetForegroundWindow();
        }
        else if (method == "open_app_store")
        {
            ForegroundWindowPermissionService.AllowMiAppStoreSetForegroundWindow();
        }
        // A driver install whose params carry a BIOS hardware id minimizes the main window first;
        // this needs the current application to be App.
        if (method == "install_driver" && IsBiosHardwareId(paramsJson)
            && System.Windows.Application.Current is App bratelixApp)
        {
            bratelixApp.MinimizeMainWindowForBiosInstall();
        }

        // 驱动相关事件必须确保回调已注册，否则事件将被丢弃
        if (IsDriverEventMethod(method) && !persistent)
        {
            // Only non-persistent calls trigger this here, and it is not awaited, so the RPC
            // proceeds meanwhile.
            EnsureBusinessCallbackRegistrationAsync();
        }
        if (method == "scan_drivers")
        {
            _driverHomePageScanAccumulator.Begin();
        }
        // IoT 设备控制方法 — 确保 IoT svrc 回调已注册
        if (IsIotMethod(method))
        {
            EnsureIotRegisterEventCallbackRegistration();
        }
        // 远程控制方法 — 确保 lyra svrc 回调已注册
        if (IsRemoteControlMethod(method))
        {
            EnsureRemoteControlRegisterEventCallbackRegistration();
        }

        // Semaphore and timeout are chosen per method. The timeout covers the
        // callback-registration wait, the semaphore wait and the call itself.
        var semaphore = SelectRpcSemaphore(method);
        var timeoutCts = new CancellationTokenSource(SelectRpcTimeout(method));
        try
        {
            // Only get_startup_items and onekey_accelerate take a sequence from the observer
            // before the call; others pass 0, and ObserveAccHomePageResponse returns early for
            // them.
            var accHomePageRequestSequence = IsAccHomePageResponseMethod(method)
                ? _accHomePageResponseObserver.BeginRequest()
                : 0;
            // scan_startup 作为开机项扫描的开始边界。
            if (method == "scan_startup")
            {
                _accHomePageResponseObserver.BeginStartupScan();
            }
            // semaphoreAcquired guards Release when WaitAsync is cancelled. keepDeferredCallback
            // keeps the callback id when the deferred response is not the awaited one.
            var semaphoreAcquired = false;
            bool keepDeferredCallback = false;
            try
            {
                // PersistentAckPolicy decides which calls need the business callback registered
                // first; the wait shares the call's timeout.
                if (PersistentAckPolicy.RequiresReadyCallback(method, persistent))
                {
                    await WaitForBusinessCallbackRegistrationAsync(timeoutCts.Token).ConfigureAwait(false);
                }

                var gateWait = System.Diagnostics.Stopwatch.StartNew();
                await semaphore.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
                gateWait.Stop();
                semaphoreAcquired = true;
                // Gate waits of 50 ms or more are logged as info.
                if (gateWait.ElapsedMilliseconds >= 50)
                {
                    _log.Info(
                        $"RPC gate wait: method={method}, " +
                        $"elapsed={gateWait.ElapsedMilliseconds}ms");
                }
                string resp;
                if (IsSmartShareMethod(method))
                {
                    // SmartShare params are normalized before dispatch and logged in full; the
                    // response log redacts receive-directory payloads.
                    var normalizedParams = NormalizeSmartShareParams(method, paramsJson);
                    _log.Debug(
                        $"[ js -> native call 3] Dispatch SmartShare RPC to Host " +
                        $"method={method} id={queryId} persistent={persistent} " +
                        $"params_len={normalizedParams.Length} " +
                        $"params={normalizedParams}");
                    resp = await DispatchSmartShareRpcAsync(
                        method,
                        normalizedParams,
                        timeoutCts.Token).ConfigureAwait(false);
                    // A pin request whose reply fails ParseOkResult is logged but still passed on
                    // to the page.
                    if (IsPinnedDeviceRequest(method) && !SmartShareProtocol.ParseOkResult(resp))
                    {
                        _log.Warn(
                            $"Device pin business rejected: method={method}, id={queryId}, " +
                            $"response={resp}");
                    }
                    _log.Debug(
                        $"[js -> native  response 2 ] SmartShare Host RPC response received " +
                        $"method={method} id={queryId} persistent={persistent} " +
                        $"response_len={resp.Length} " +
                        $"response={RpcLogSanitizer.RedactReceiveDirectoryPayload(resp)}");
                }
                else
                {
                    // Non-SmartShare methods pick a service in order: IoT, then remote control,
                    // otherwise business.
                    var service = IsIotMethod(method)
                        ? "mi_pc_iot_thrift"
                        : IsRemoteControlMethod(method)
                            ? "mi_pc_remotecontrol_thrift"
                            : "mi_pc_business_thrift";
                    _log.Debug(
                        $"WebView dispatch SVRC RPC method={method} id={queryId} persistent={persistent} " +
                        $"params_len={paramsJson.Length} params={paramsJson}");
                    using var rpcClient = new UiBusinessRpcClient(service);
                    resp = await rpcClient.InvokeJsonAsync(
                        method,
                        paramsJson,
                        timeoutCts.Token).ConfigureAwait(false);
                }
                // Runs before any response rewrite, so the observer sees the native response.
                ObserveAccHomePageResponse(method, accHomePageRequestSequence, resp);
                // The disk space popup switch is synced only when the call succeeded and on_off
                // was 0 or 1.
                if (method == "set_insufficient_disk_space_reminder"
                    && IsSuccessfulResponse(resp)
                    && TryReadDiskSpaceReminderEnabled(paramsJson, out var diskReminderEnabled))
                {
                    PopWindowRouter.Instance.SetReminderEnabled(
                        PopupType.DiskSpaceLow,
                        diskReminderEnabled);
                }
                if (method == "enable_startup" && IsSuccessfulResponse(resp))
                {
                    // 开关切换后立即重新请求一份开机项，刷新首页加速状态。
                    _accHomePageResponseObserver.BeginStartupItemRefresh();
                    RefreshAccHomePageValueAfterStartupChangeAsync();
                }
                if (method == "get_startup_items")
                {
                    // Native 会把本机系统图标路径嵌入 startup item，返回给页面前需要清理。
                    resp = RememberSystemAccelerateIconsAndSanitize(resp);
                }
                if (method == "get_eye_protection_type")
                {
                    // 护眼关闭时 Native 不返回类型；Host 记住前一个护眼类型，关闭状态仍上报为关闭。
                    EyeProtectionTypeMemory.RecordFromResponse(resp);
                    resp = EyeProtectionTypeMemory.RestoreRememberedTypeWhenDisabled(resp);
                }
                // If the deferred response is not the expected one, nothing is posted and the
                // callback id is kept for a later reply; finally still releases the semaphore.
                if (deferredCallback && !IsExpectedDeferredResponse(method, resp))
                {
                    keepDeferredCallback = true;
                    return;
                }
                // PersistentAckPolicy may suppress a response; persistent replies are posted with
                // id -1 instead of queryId.
                if (!PersistentAckPolicy.ShouldSuppress(method, persistent, resp))
                {
                    HandleJsResponse(method, resp, persistent ? -1 : queryId, 0, paramsJson);
                }
                // A repair reply with code 0 and data.installed=true opens the privacy
                // authorization in the background.
                if (method == "repair_mi_service" && IsMiServiceInstalledByRepair(resp))
                {
                    ObserveBackgroundTask(
                        ShowMiServicePrivacyAfterRepairAsync(),
                        "MiService privacy authorization after repair");
                }
                if (method == "onekey_accelerate")
                {
                    // 加速器属于系统加速独立调用语义，不能共用 AccHomePage 开机项请求令牌。
                    ObserveLatestAccHomePageResponse(method, resp);
                }
            }
            catch (OperationCanceledException oce) when (timeoutCts.IsCancellationRequested)
            {
                // Only cancellations from this call's own timeout land here. The page gets status
                // -1 with a timeout message, and pin requests log a transport-specific warning.
                if (IsPinnedDeviceRequest(method))
                {
                    _log.Warn(oce, $"Device pin transport timeout: method={method}, " +
                        $"timeout_ms={SelectRpcTimeout(method).TotalMilliseconds:0}; " +
                        "Host pipe connection or request processing was unavailable");
                }
                else
                {
                    _log.Warn(
                        oce,
                        $"RPC call timed out: method={method}, " +
                        $"timeout_ms={SelectRpcTimeout(method).TotalMilliseconds:0}");
                }
                PostJsResponse(new JsResponse
                {
                    Id = queryId,
                    Status = -1,
                    Response = new JsResponseContext
                    {
                        Code = -1,
                        Message = "RPC 调用超时"
                    }
                }, method, paramsJson);
            }
            catch (Exception ex)
            {
                // Any other failure is logged as an error and answered with a payload built from
                // the exception.
                _log.Error(ex, "RPC call failed: method=" + method);
                PostJsResponse(new JsResponse
                {
                    Id = queryId,
                    Status = -1,
                    Response = CreateJsErrorPayload(ex)
                }, method, paramsJson);
            }
            finally
            {
                // A deferred callback is removed after every outcome except a kept one, timeouts
                // and errors included.
                if (deferredCallback && !keepDeferredCallback)
                {
                    _jsCallbackManager.RemoveId(queryId);
                }
                if (semaphoreAcquired)
                {
                    semaphore.Release();
                }
            }
        }
        finally
        {
            // Disposed in the outer finally so it covers every exit of the inner block, including
            // the early deferred return.
            timeoutCts.Dispose();
        }
    }

    /// <summary>
    /// 加速器响应紧跟自己的操作；检测 RPC 仍只能返回原服务端缓存。
    /// </summary>
    private void ObserveLatestAccHomePageResponse(string method, string responseJson)
    {
        if (method != "onekey_accelerate") return;
        try
        {
            // Unlike TryObserve, no request sequence is passed; failures are logged only.
            if (_accHomePageResponseObserver.TryObserveLatest(
                AccHomePageOperation.Accelerate,
                responseJson))
            {
                _log.Info("System accelerate home page state updated from persistent response");
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Failed to save system accelerate home page state from persistent response");
        }
    }

    /// <summary>
    /// 只把服务端的开机项查询值和一键加速完成值写回 Host 状态。
    /// </summary>
    private void ObserveAccHomePageResponse(string method, long requestSequence, string responseJson)
    {
        // Other methods map to null and return without touching the observer.
        var operation = method switch
        {
            "get_startup_items" => AccHomePageOperation.StartupItems,
            "onekey_accelerate" => AccHomePageOperation.Accelerate,
            _ => (AccHomePageOperation?)null
        };
        if (operation == null) return;
        try
        {
            // On a true result the store is reloaded only to log state, num and value; save errors
            // are logged, not thrown.
            if (_accHomePageResponseObserver.TryObserve(
                operation.Value,
                requestSequence,
                responseJson))
            {
                var stored = _accHomePageValueStore.Load();
                _log.Info($"System accelerate home page state updated: method={method}, " +
                    $"request_sequence={requestSequence}, state={stored.State}, " +
                    $"num={stored.Num}, value={stored.Value}");
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Failed to save system accelerate home page state: method=" + method);
        }
    }

    /// <summary>
    /// Re-queries startup items after enable_startup. It takes its own sequence before waiting,
    /// uses the SVRC semaphore and SvrcRpcTimeout, and feeds the result through
    /// ObserveAccHomePageResponse; every failure is logged.
    /// </summary>
    private async Task RefreshAccHomePageValueAfterStartupChangeAsync()
    {
        var requestSequence = _accHomePageResponseObserver.BeginRequest();
        var semaphoreAcquired = false;
        try
        {
            using var timeoutCts = new CancellationTokenSource(SvrcRpcTimeout);
            await _rpcSvrcSemaphore.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            semaphoreAcquired = true;
            using var rpcClient = new UiBusinessRpcClient("mi_pc_business_thrift");
            var responseJson = await rpcClient.InvokeJsonAsync(
                "get_startup_items",
                "{}",
                timeoutCts.Token).ConfigureAwait(false);
            ObserveAccHomePageResponse("get_startup_items", requestSequence, responseJson);
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Failed to refresh system accelerate home page value after startup item change");
        }
        finally
        {
            if (semaphoreAcquired)
            {
                _rpcSvrcSemaphore.Release();
            }
        }
    }

    /// <summary>
    /// 省电模式 JS API 切换后同步至 SmartShare Host。
    /// </summary>
    private static async Task<bool> SyncSmartSharePowerSaveModeAsync(
        bool powerSaveMode,
        CancellationToken cancellationToken)
    {
        // Body is {"powerSaveMode":true} or false. ParseBatteryPowerSaveModeResult checks the
        // reply against the requested value. Exceptions from InvokeRawAsync are not caught here.
        var body = new JsonObject
        {
            ["powerSaveMode"] = powerSaveMode
        }.ToJsonString();
        var response = await SmartShareService.Instance
            .InvokeRawAsync("smartshare.power.setBatteryPowerSaveMode", body, cancellationToken)
            .ConfigureAwait(false);
        var success = SmartShareProtocol.ParseBatteryPowerSaveModeResult(response, powerSaveMode);
        if (success) _log.Info($"SyncSmartSharePowerSaveModeAsync: powerSaveMode={powerSaveMode}");
        else _log.Warn($"SyncSmartSharePowerSaveModeAsync failed: response={response}");
        return success;
    }

    /// <summary>
    /// 解析磁盘空间提醒开关参数 on_off（0 或 1）。
    /// </summary>
    private static bool TryReadDiskSpaceReminderEnabled(string paramsJson, out bool enabled)
    {
        // enabled is false on every false return. Example: {"on_off":1} gives true with enabled
        // true, while {"on_off":"1"} or {"on_off":2} gives false. An empty string throws
        // JsonException and a non-object root throws InvalidOperationException; both are caught as
        // false.
        enabled = false;
        try
        {
            using var document = JsonDocument.Parse(paramsJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("on_off", out var onOff) ||
                onOff.ValueKind != JsonValueKind.Number ||
                !onOff.TryGetInt32(out var rawValue) ||
                rawValue is not (0 or 1))
            {
                return false;
            }

            enabled = rawValue == 1;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or OverflowException)
        {
            return false;
        }
    }

    // 远程控制开关参数只接受 control=0/1。
    private static bool TryReadRemoteControlEnabled(string paramsJson, out bool enabled)
    {
        enabled = false;
        // Blank input returns false before parsing. Example: {"control":0} returns true with
        // enabled false.
        if (string.IsNullOrWhiteSpace(paramsJson))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(paramsJson);
            var root = document.RootElement;
            // 请求体是 control，不是 on_off。
            if (!root.TryGetProperty("control", out var control) ||
                control.ValueKind != JsonValueKind.Number ||
                !control.TryGetInt32(out var rawValue) ||
                rawValue is not (0 or 1))
            {
                return false;
            }

            enabled = rawValue == 1;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Example: {"code":0} is true. {"code":1}, a missing code, or {"code":"0"} (GetInt32 throws
    /// InvalidOperationException) are false.
    /// </summary>
    private static bool IsSuccessfulResponse(string responseJson)
    {
        try
        {
            using var document = JsonDocument.Parse(responseJson);
            return document.RootElement.TryGetProperty("code", out var code) && code.GetInt32() == 0;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only for code 0 with data.installed literally true; "installed":"true" or 1 yields
    /// false.
    /// </summary>
    private static bool IsMiServiceInstalledByRepair(string responseJson)
    {
        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            return root.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.Number
                && code.GetInt32() == 0
                && root.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("installed", out var installed)
                && installed.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Makes up to 10 attempts 500 ms apart while the dialog throws FileNotFoundException or
    /// InvalidOperationException. On the tenth attempt those go to the general catch, are logged
    /// and end the loop. Acceptance starts the background update check.
    /// </summary>
    private async Task ShowMiServicePrivacyAfterRepairAsync()
    {
        for (var attempt = 1; attempt <= 10; attempt++)
        {
            try
            {
                _log.Info(
                    $"MiService was installed by repair; opening privacy authorization, " +
                    $"attempt={attempt}/{10}");
                var accepted = await _miServicePrivacyService.ShowAuthorizationAsync().ConfigureAwait(false);
                if (accepted)
                {
                    ObserveBackgroundTask(
                        RequestStartupCheckUpdateAsync(),
                        "startup check update after MiService privacy accepted following repair");
                }
                return;
            }
            catch (FileNotFoundException) when (attempt < 10)
            {
                await Task.Delay(500).ConfigureAwait(false);
            }
            catch (InvalidOperationException) when (attempt < 10)
            {
                await Task.Delay(500).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "MiService privacy authorization after repair failed");
                return;
            }
        }

        _log.Warn("MiService privacy authorization after repair was not ready after retries");
    }

    private static bool IsAccHomePageResponseMethod(string method)
    {
        return method == "get_startup_items" || method == "onekey_accelerate";
    }

    /// <summary>
    /// Builds a success context with state as its integer value plus num and value.
    /// </summary>
    private static JsResponseContext CreateAccHomePageValueResponse(AccHomePageValue value)
    {
        return new JsResponseContext
        {
            Code = 0,
            Data = new JsonObject
            {
                ["state"] = (int)value.State,
                ["num"] = value.Num,
                ["value"] = value.Value
            },
            Message = string.Empty
        };
    }

    /// <summary>
    /// 写入前清理图标路径索引，避免新响应解析失败时继续使用旧图标映射。
    /// </summary>
    private string RememberFunctionKeyIconsAndSanitize(string responseJson)
    {
        // Either way the sanitized JSON from TrySanitize is returned; on failure only a warning is
        // logged besides the clear.
        if (!FunctionKeyAppIconResponse.TrySanitize(
            responseJson,
            out var sanitizedJson,
            out var iconPaths))
        {
            lock (_functionKeyIconSync)
            {
                _functionKeyIconPaths.Clear();
            }
            _log.Warn("Sanitize function key app list failed");
            return sanitizedJson;
        }

        // The map is replaced under _functionKeyIconSync, clear then copy, so a reader taking the
        // lock sees one complete set.
        lock (_functionKeyIconSync)
        {
            _functionKeyIconPaths.Clear();
            // A later duplicate key overwrites the earlier entry.
            foreach (var (key, value) in iconPaths)
            {
                _functionKeyIconPaths[key] = value;
            }
        }
        _log.Debug($"RememberFunctionKeyIcons count={iconPaths.Count}");
        return sanitizedJson;
    }
}
