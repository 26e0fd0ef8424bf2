/*
 * Wraps a JSON-RPC connection to a separate host process, for a partial class that exposes device,
 * desktop, Pad Extend, NetCollab and clipboard operations as blocking wrappers that return raw
 * JSON and async wrappers that parse results. ConnectAsync runs only when privacyAllowed is set,
 * and connects under _connectLock. It then registers callbacks, sets connected and restores
 * device-center and pending NetCollab state, and only then raises ConnectionStateChanged and marks
 * the host Running. Disconnect, ShutdownHostAsync and StopForPrivacyWithdrawalAsync undo this.
 * Relay-box callbacks are decoded by HandleRelayBoxEvent into the clipboard-sync events. Position
 * and ring-state lookups read caches that other members fill.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using RenroRix.ControlCenter.Services;
using RenroRix.Interop;
using RenroRix.Logging;
using RenroRix.Services.SmartShare.Rpc;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// 多屏互动 (SmartShare) 完整服务。
/// 通过 Rpc_LansaRaHost 的通道实现与生态设备的发现、连接、桌面投屏等功能。
/// </summary>
public sealed partial class SmartShareService : IDisposable
{
    private RenroRix.ControlCenter.Services.CameraBallService _cameraBallService;
    private CallbackBridge? callbackBridge;
    /// <summary>
    /// Volatile because IsConnected and the fast-path checks in ConnectAsync read it without a
    /// lock, while ConnectAsync, Disconnect and ShutdownHostAsync write it from whatever thread
    /// they run on.
    /// </summary>
    private volatile bool connected;
    /// <summary>
    /// ConnectAsync reads this before and after taking _connectLock. StopForPrivacyWithdrawalAsync
    /// clears it before waiting on its gates, so a connect that is queued behind the lock returns
    /// without connecting.
    /// </summary>
    private volatile bool privacyAllowed;
    private bool disposed;
    private const int CallbackRegistrationMaxAttempts = 3;
    private string? lastConnectionFailure;
    private int _nfcShareFileCount;
    private const string GlobalSettingsMethod = "smartshare.featureSettings.setGlobal";
    private const int RecorderStopTimeoutExitCode = 100;
    private SmartShareHostState _hostState;
    private bool? _actualGlobalEnabled;
    private long _globalIntentId;
    private long _globalOperationId;
    private int _globalReconcileWorkerStarted;
    private Task? _globalReconcileWorker;
    /// <summary>
    /// A non-null value makes StopForPrivacyWithdrawalAsync send the shutdown RPC even when
    /// connected is false.
    /// </summary>
    private System.Diagnostics.Process? _hostProcess;
    private long _callbackGeneration;
    private const string TelephoneCooperationPrefix = "smartshare.telephoneCooperation.";

    /// <summary>
    /// These clipboard-sync events are raised synchronously from HandleRelayBoxEvent, one per
    /// recognised relay-box event name. Each is raised only when it has subscribers.
    /// </summary>
    public event Action<ClipboardSyncPopUpDialogEventArgs> ClipboardSyncPopUpDialog;
    public event Action<ClipboardSyncPopUpDialogType> ClipboardSyncCloseDialog;
    public event Action<ClipboardSyncTransferProgressEventArgs> ClipboardSyncTransferProgress;
    public event Action<ClipboardSyncRequestResultEventArgs> ClipboardSyncRequestResult;
    public event Action ClipboardSyncCloseAllMsg;
    public event Action<string, bool> ClipboardSyncShowMsg;
    public event Action<string, bool> ClipboardSyncShowSmartMsg;
    public event Action ClipboardSyncShowClipboardWindow;
    public event Action<bool> ClipboardSyncSwitchChanged;
    public event Action<System.Text.Json.JsonElement> ClipboardSyncThumbnailDataList;

    /// <summary>获取当前 SmartShare 连接状态。</summary>
    public bool IsConnected => connected;

    /// <summary>查询指定 Pad Extend 设备最近一次显示器位置。</summary>
    public PadExtendPosition GetPadExtendPosition(string deviceId)
    {
        // Exact-key lookup only. A device that has no cached entry reports Unknown rather than a
        // default position.
        return _padExtendPositions.TryGetValue(deviceId, out PadExtendPosition position)
            ? position
            : PadExtendPosition.Unknown;
    }

    /// <summary>查询指定多屏投屏设备最近一次显示器位置。</summary>
    public MiracastMonitorPosition GetMiracastMonitorPosition(string deviceId)
    {
        // An exact key match wins first, before the slower equivalence scan below.
        if (_miracastMonitorPositions.TryGetValue(deviceId, out MiracastMonitorPosition position))
            return position;

        // The position cache may be keyed by another identifier for the same
        // Miracast peer (for example a renewed device-list idHash). Probe only
        // cached entries and never fabricate a mapping from the query itself.
        foreach (KeyValuePair<string, MiracastMonitorPosition> entry in _miracastMonitorPositions)
        {
            // Linear scan over every cached key. The first key the identity map treats as
            // equivalent supplies the position.
            if (_miracastDeviceIdentityMap.AreEquivalent(entry.Key, deviceId))
                return entry.Value;
        }

        // Neither an exact key nor an equivalent key was cached.
        return MiracastMonitorPosition.Unknown;
    }

    /// <summary>
    /// Same lookup-or-Unknown pattern as the position getters. There is no equivalence fallback
    /// here, so only the exact device id matches.
    /// </summary>
    internal DeviceRingRuntimeState GetDeviceRingState(string deviceId)
    {
        return _deviceRingStates.TryGetValue(deviceId, out DeviceRingRuntimeState state)
            ? state
            : DeviceRingRuntimeState.Unknown;
    }

    /// <summary>
    /// Returns false for ids that were never linked. Disconnect clears the map, so ids are not
    /// treated as equivalent across sessions.
    /// </summary>
    public bool AreMiracastDeviceIdsEquivalent(string firstDeviceId, string secondDeviceId)
    {
        return _miracastDeviceIdentityMap.AreEquivalent(firstDeviceId, secondDeviceId);
    }

    internal bool RememberMiracastMode(string deviceId, MiracastProjectionMode mode)
    {
        // The lock covers the whole TryRemember call because every delegate addresses
        // _knownDevices by index. Another thread replacing or resizing the list in between would
        // make the index read and the index write refer to different devices.
        lock (_knownDevices)
        {
            // The delegates supply the list size, each entry's id, an id comparer, the existing
            // snapshot flag and mode, and a writer. The comparer treats two ids as the same device
            // when they match ignoring case or are linked in the Miracast identity map. The writer
            // replaces the entry with a copy whose HasMiracastModeSnapshot is true and whose
            // LastMiracastMode is the new mode.
            bool remembered = MiracastModeCache.TryRemember(
                _knownDevices.Count,
                index => _knownDevices[index].IdHash,
                (left, right) =>
                    string.Equals(left, right, StringComparison.OrdinalIgnoreCase)
                    || _miracastDeviceIdentityMap.AreEquivalent(left, right),
                index => _knownDevices[index].HasMiracastModeSnapshot,
                index => _knownDevices[index].LastMiracastMode,
                (index, rememberedMode) =>
                    _knownDevices[index] = _knownDevices[index] with
                    {
                        HasMiracastModeSnapshot = true,
                        LastMiracastMode = rememberedMode
                    },
                deviceId,
                mode);

            // Logs only when TryRemember reports a change; the id is masked.
            if (remembered)
            {
                _log.Debug(
                    $"Miracast last mode cache updated: " +
                    $"device={MaskId(deviceId)}, mode={mode}");
            }

            return remembered;
        }
    }

    /// <summary>
    /// Converts a JSON-RPC error response into an exception before the ok flag is parsed, so false
    /// means the host answered but did not report success.
    /// </summary>
    public async Task<bool> CancelPasteAsync()
    {
        string response = await InvokeRawAsync("smartshare.relayBox.clipboardSync.cancelPaste").ConfigureAwait(false);
        ThrowIfJsonRpcError("smartshare.relayBox.clipboardSync.cancelPaste", response);
        return ParseOkResult(response);
    }

    /// <summary>
    /// The blocking variant returns the raw response with no error check; callers must inspect it
    /// themselves.
    /// </summary>
    public string CancelPaste() => InvokeRaw("smartshare.relayBox.clipboardSync.cancelPaste");

    public async Task<bool> DisableClipBoardMsgAsync()
    {
        string response = await InvokeRawAsync("smartshare.relayBox.disableClipBoardMsg").ConfigureAwait(false);
        ThrowIfJsonRpcError("smartshare.relayBox.disableClipBoardMsg", response);
        return ParseOkResult(response);
    }

    public string DisableClipBoardMsg() => InvokeRaw("smartshare.relayBox.disableClipBoardMsg");

    /// <summary>
    /// The parameters are serialised to a string because InvokeRawAsync takes JSON text and parses
    /// it back into a node.
    /// </summary>
    public async Task<bool> OpenSmartClipBoardAsync(string url)
    {
        JsonObject parameters = new() { ["url"] = url };
        string response = await InvokeRawAsync("smartshare.relayBox.openSmartClipBoard", parameters.ToJsonString()).ConfigureAwait(false);
        ThrowIfJsonRpcError("smartshare.relayBox.openSmartClipBoard", response);
        return ParseOkResult(response);
    }

    public string OpenSmartClipBoard(string url) => InvokeRaw("smartshare.relayBox.openSmartClipBoard", new JsonObject
    {
        ["url"] = url
    });

    /// <summary>
    /// The event name is the method text after the fixed prefix, so
    /// "smartshare.relayBox.event.closeAllMsg" becomes "closeAllMsg". A method shorter than the
    /// prefix makes the range slice throw. Names that match no case are ignored after the log line.
    /// </summary>
    private void HandleRelayBoxEvent(string method, System.Text.Json.JsonElement parameters)
    {
        string name = method["smartshare.relayBox.event.".Length..];
        _log.Info($"HandleRelayBoxEvent: {name}, parameters={parameters}");
        switch (name)
        {
            case "showClipBoardMsg":
                ClipboardSyncShowMsg?.Invoke(ReadString(parameters, "message"), ReadBoolean(parameters, "isPad"));
                break;
            case "showSmartClipBoardMsg":
                ClipboardSyncShowSmartMsg?.Invoke(ReadString(parameters, "message"), ReadBoolean(parameters, "isPad"));
                break;
            case "closeAllMsg":
                ClipboardSyncCloseAllMsg?.Invoke();
                break;
            case "clipboardSync.transferProgress":
                // Lengths are read as 64-bit values, so transfers larger than int range stay
                // exact. A missing length reads as 0.
                ClipboardSyncTransferProgress?.Invoke(new ClipboardSyncTransferProgressEventArgs(
                    ReadInt64(parameters, "totalLength"), ReadInt64(parameters, "transferredLength"), ReadBoolean(parameters, "textShow")));
                break;
            case "clipboardSync.popUpDialog":
                // The integer-to-enum casts are unchecked, so a number the enum does not define
                // still passes through as that enum type.
                ClipboardSyncPopUpDialog?.Invoke(new ClipboardSyncPopUpDialogEventArgs(
                    (ClipboardSyncPopUpDialogType)ReadInt32(parameters, "type"), ReadString(parameters, "deviceName"),
                    (ClipboardSyncDataSource)ReadInt32(parameters, "source"), ReadBoolean(parameters, "textShow")));
                break;
            case "clipboardSync.closeDialog":
                ClipboardSyncCloseDialog?.Invoke((ClipboardSyncPopUpDialogType)ReadInt32(parameters, "type"));
                break;
            case "clipboardSync.thumbnailDataList":
                // The thumbnail event is raised only when a "list" property exists. The element is
                // handed over as-is, with no check on its shape.
                if (parameters.TryGetProperty("list", out System.Text.Json.JsonElement thumbnailList))
                    ClipboardSyncThumbnailDataList?.Invoke(thumbnailList);
                break;
            case "clipboardSync.requestResult":
                ClipboardSyncRequestResult?.Invoke(new ClipboardSyncRequestResultEventArgs(
                    ReadInt32(parameters, "seqId"), ReadString(parameters, "deviceId"),
                    (ClipboardSyncErrorType)ReadInt32(parameters, "errorType")));
                break;
            case "clipboardSync.showClipboardWindow":
                ClipboardSyncShowClipboardWindow?.Invoke();
                break;
            case "clipboardSync.switchChanged":
                // The event is raised only when the protocol parser accepts the payload; otherwise
                // the change is only logged and subscribers keep their old state.
                if (ClipboardSwitchChangedProtocol.TryParse(parameters, out bool enabled))
                    ClipboardSyncSwitchChanged?.Invoke(enabled);
                else
                    _log.Warn("HandleRelayBoxEvent: clipboardSync.switchChanged contains invalid or inconsistent state");
                break;
        }
    }

    /// <summary>
    /// A missing property reads as 0, the same value as an unreadable one.
    /// </summary>
    private static long ReadInt64(System.Text.Json.JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out System.Text.Json.JsonElement value) ? ReadInt64(value) : 0;

    /// <summary>
    /// Accepts integral JSON numbers and numeric strings. For example, 42 and "42" both give 42,
    /// while 1.5, true, null or 18446744073709551615 give 0.
    /// </summary>
    private static long ReadInt64(System.Text.Json.JsonElement value)
    {
        if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            if (value.TryGetInt64(out long signed))
                return signed;
            if (value.TryGetUInt64(out ulong unsigned) && unsigned <= long.MaxValue)
                return (long)unsigned;
        }
        // Strings go through long.TryParse, so "-7" gives -7 and "abc" gives 0.
        return value.ValueKind == System.Text.Json.JsonValueKind.String && long.TryParse(value.GetString(), out long parsed)
            ? parsed : 0;
    }

    /// <summary>连接状态变更事件。</summary>
    public event Action<bool>? ConnectionStateChanged;

    /// <summary>收到回调事件时触发，携带完整回调信号数据。</summary>
    public event Action<string>? CallbackEventReceived;

    /// <summary>连接到 LansaRaHost 并完成回调注册。</summary>
    public async Task ConnectAsync(string? hostExePath = null, int timeoutSeconds = 60, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Privacy is checked again after the lock is taken, because a withdrawal may clear the
        // flag while this call is waiting. In both places a missing consent returns quietly
        // instead of throwing.
        if (!privacyAllowed)
        {
            _log.Info("ConnectAsync skipped: privacy is not accepted");
            return;
        }
        // Lock-free fast path; the same check is repeated under the lock to handle two concurrent
        // callers.
        if (connected)
        {
            _log.Info("ConnectAsync: already connected, skipping");
            return;
        }

        // _connectLock serialises ConnectAsync with other connects and with
        // StopForPrivacyWithdrawalAsync. The finally block releases it on every exit path,
        // including the early returns.
        await _connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!privacyAllowed)
            {
                _log.Info("ConnectAsync skipped after waiting: privacy is not accepted");
                return;
            }
            if (connected)
            {
                _log.Info("ConnectAsync: already connected (after lock), skipping");
                return;
            }

            // If this throws, the catch below is skipped, so no failure is recorded and the host
            // state is not set to Faulted here.
            ThrowIfConnectionBackoffActive();
            _log.Info($"ConnectAsync: starting, timeout={timeoutSeconds}s");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                await ConnectWithRetryAsync(hostExePath, timeoutSeconds, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                RecordConnectionFailure(ex);
                SetHostState(SmartShareHostState.Faulted, actualEnabled: false,
                    errorCode: "HOST_CONNECT_FAILED", message: AppLog.MaskMessage(ex.Message));
                throw;
            }
            sw.Stop();

            // Callbacks are registered before connected becomes true. If registration throws,
            // connected stays false, the host state is left unchanged and the lock is still
            // released.
            await RegisterCallbackAsync(cancellationToken).ConfigureAwait(false);

            // Set before the initial-state restore because that restore sends RPCs through
            // InvokeRawAsync and its EnsureConnected check. Subscribers still hear about the
            // connection only afterwards.
            connected = true;
            ClearConnectionFailure();
            _log.Info($"ConnectAsync: connected in {sw.ElapsedMilliseconds}ms");
            // The restore logs its own RPC failures, so a failed device list or recovery call does
            // not abort a connect that has already succeeded.
            await RestoreInitialStateAfterCallbackRegistrationAsync(cancellationToken).ConfigureAwait(false);
            // Raised while _connectLock is still held. A handler that calls ConnectAsync hits the
            // lock-free fast path because connected is already true.
            ConnectionStateChanged?.Invoke(true);
            SetHostState(SmartShareHostState.Running, actualEnabled: true);
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>Read real device-center state after callback registration and before publishing connected state.</summary>
    private async Task RestoreInitialStateAfterCallbackRegistrationAsync(CancellationToken cancellationToken)
    {
        // A failure to load the initial device list is only logged; recovery of a pending
        // NetCollab request still runs.
        try
        {
            await RefreshInitialDeviceCenterSnapshotAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn($"Initial device center GetDeviceList failed: {AppLog.MaskMessage(ex.Message)}");
        }

        try
        {
            // Asks the host for a NetCollab connect request that arrived before callbacks were
            // registered.
            string recoveryResponse = await InvokeRawAsync(
                "smartshare.netcollab.getPendingConnect",
                cancellationToken: cancellationToken).ConfigureAwait(false);
            PendingNetCollabConnectRequest? recoveredRequest =
                SmartShareProtocol.ParsePendingNetCollabConnect(recoveryResponse);
            if (recoveredRequest != null)
            {
                // The request is stored before the wait below, so it is kept even if the later
                // refreshes fail or time out.
                StorePendingNetCollabConnectRequest(recoveredRequest, "recovery");
                // The host callback/device center can lag behind the RPC connection by
                // a few frames. Do not consume the request before SmartShare can
                // revalidate the device, but keep the retry bounded so an unrelated
                // startup cannot leave this state in memory indefinitely.
                for (int attempt = 1; attempt <= 2 && GetKnownDevice(recoveredRequest.DeviceId) == null; attempt++)
                {
                    // At most two extra rounds of a 100 ms delay plus a refresh, so about 200 ms
                    // plus two list calls. The loop stops early once the requested device appears
                    // in the known list.
                    await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
                    // A failure here leaves the loop and reaches the generic catch, but the stored
                    // request stays in place.
                    await RefreshInitialDeviceCenterSnapshotAsync().ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation from the caller's own token is treated as a cancel. Any other
            // OperationCanceledException is logged as a failure by the next catch.
            _log.Info("Pending NetCollab recovery canceled");
        }
        catch (Exception ex)
        {
            _log.Warn($"Pending NetCollab recovery failed: {AppLog.MaskMessage(ex.Message)}");
        }

        // Runs whether or not the steps above succeeded, so the coordinator always learns that
        // startup finished. The dispatch attempt follows so that a stored request can go out now.
        _pendingNetCollabConnectCoordinator.MarkInitialStateRestored();
        TryDispatchPendingNetCollabConnect("initial-state-restored");
    }

    /// <summary>Load the Device Center snapshot, falling back to the plain device list when it is empty.</summary>
    private async Task RefreshInitialDeviceCenterSnapshotAsync()
    {
        // The device-center list comes first. Only when it is empty is the plain list used; for
        // example, 0 center devices and 3 plain devices publish those 3.
        List<SmartShareDevice> devices = await GetDeviceCenterListAsync().ConfigureAwait(false);
        if (devices.Count == 0)
            devices = await GetDeviceListAsync().ConfigureAwait(false);

        // The list returned by ReplaceKnownDevices is what gets published and counted, not the raw
        // RPC result.
        List<SmartShareDevice> publishedDevices = ReplaceKnownDevices(devices);
        PublishDeviceCenterList(publishedDevices);
        // Dispatch is tried after every snapshot, so a recovered request can go out as soon as its
        // device becomes known.
        TryDispatchPendingNetCollabConnect("device-center-snapshot");
        _log.Info($"Initial device center list: {publishedDevices.Count} devices");
    }

    /// <summary>断开连接。</summary>
    public void Disconnect()
    {
        // Does nothing when not connected, so a second call raises no second event.
        if (!connected)
            return;

        UnregisterCallback();
        StopCallbackBridge();
        // Cleared so that id equivalences from this session do not match devices in a later one.
        // Until the map is refilled, position lookups match exact keys only.
        _miracastDeviceIdentityMap.Clear();
        connected = false;
        ConnectionStateChanged?.Invoke(false);
    }

    public void SetPrivacyAllowed(bool allowed)
    {
        // Only sets the startup gate. A live connection stays up; StopForPrivacyWithdrawalAsync is
        // the path that shuts it down.
        privacyAllowed = allowed;
        _log.Info($"SmartShare privacy startup gate set: allowed={allowed}");
    }

    /// <summary>
    /// Stop an already started SmartShare host after the user withdraws the
    /// privacy prompt. Failure is deliberately swallowed after local request
    /// barriers are set: user-facing entry points must fail closed even if the
    /// service process has already exited or closed its pipes.
    /// </summary>
    public async Task StopForPrivacyWithdrawalAsync(CancellationToken cancellationToken = default)
    {
        // Cleared before any waiting, so a ConnectAsync already queued on _connectLock will see
        // false and skip. The locks are taken with _hostTransitionGate first, then _connectLock.
        privacyAllowed = false;
        _log.Info("Stopping LansaRaHost for privacy withdrawal");
        await _hostTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Also runs when a host process exists but no connection was completed.
                if (connected || _hostProcess != null)
                    await ShutdownHostAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn($"StopForPrivacyWithdrawalAsync failed: {AppLog.MaskMessage(ex.Message)}");
                Disconnect();
            }
            finally
            {
                _connectLock.Release();
            }
        }
        finally
        {
            _hostTransitionGate.Release();
        }
    }

    /// <summary>调用 smartshare.system.shutdown 关闭宿主。</summary>
    public async Task<string> ShutdownHostAsync(CancellationToken cancellationToken = default)
    {
        // Callbacks are unregistered and the bridge is stopped before the shutdown request. The
        // request goes straight to the pool with id 1, skipping the disposed and connected checks,
        // so it also works when connected is false.
        UnregisterCallback();
        StopCallbackBridge();
        JsonRpcRequest request = JsonRpcRequest.Create("smartshare.system.shutdown", null, 1);
        string response = await _pool.InvokeAsync(request, cancellationToken).ConfigureAwait(false);
        // Reached only after the pool returns a response; if InvokeAsync throws, connected keeps
        // its previous value. Unlike Disconnect, the event is raised even if already disconnected,
        // and the identity map is not cleared.
        connected = false;
        ConnectionStateChanged?.Invoke(false);
        return response;
    }

    /// <summary>停止 SmartShare 宿主内的 MiCont 常驻运行时，避免退出后常驻。</summary>
    public async Task<bool> DisableMiContRuntimeAsync(CancellationToken cancellationToken = default)
    {
        // The boolean comes entirely from SmartShareMiContRuntimeProtocol.IsDisabled reading the
        // response text.
        string responseText =
            await InvokeRawAsync("smartshare.system.disableMiContRuntime", cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        return SmartShareMiContRuntimeProtocol.IsDisabled(responseText);
    }

    /// <summary>清除 SmartShare 宿主中的本地置顶设备缓存。</summary>
    public async Task<bool> ClearLocalPinnedDevicesAsync(CancellationToken cancellationToken = default)
    {
        string responseText =
            await InvokeRawAsync("smartshare.devicepin.clearLocalPinnedDevices", cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        return SmartShareProtocol.ParseOkResult(responseText);
    }

    /// <summary>设置 SmartShare 运行时设备埋点开关。</summary>
    public async Task SetEnableTrackAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // The same enable flag is sent to the SmartShare host and to the business RPC service in
        // one call.
        JsonObject parameters = new() { ["enable"] = enabled };
        using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends both calls when the caller cancels or when DefaultRpcTimeout
        // elapses, whichever comes first.
        timeoutSource.CancelAfter(DefaultRpcTimeout);

        using var business = new UiBusinessRpcClient("mi_pc_business_thrift");
        // Both requests run concurrently. The await rethrows after both finish if either one
        // failed, and the business client is disposed afterwards.
        await Task.WhenAll(
            InvokeViaPool(JsonRpcRequest.Create("smartshare.onetrack.setEnableTrack", parameters), timeoutSource.Token),
            business.InvokeJsonAsync(
                "privacy.set_tracking",
                parameters.ToJsonString(),
                timeoutSource.Token)).ConfigureAwait(false);
    }

    /// <summary>调用 SmartShare JSON-RPC 方法，返回原始 JSON 字符串。</summary>
    public string InvokeRaw(string method, JsonNode? parameters = null)
    {
        // Blocks the calling thread until the pool answers, with no cancellation. GetResult
        // rethrows the original exception rather than an AggregateException. Null parameters are
        // passed through as null, whereas the async overload sends an empty object.
        ObjectDisposedException.ThrowIf(disposed, this);
        EnsureConnected();
        JsonRpcRequest request = JsonRpcRequest.Create(method, parameters);
        return InvokeViaPool(request, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>调用 SmartShare JSON-RPC 方法，返回原始 JSON 字符串。</summary>
    public async Task<string> InvokeRawAsync(string method, string? paramsJson = null, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        EnsureConnected();
        // Checked before parsing, so a token that is already canceled sends no request.
        cancellationToken.ThrowIfCancellationRequested();
        // A null or whitespace string becomes {}. "null" parses to a null node, and malformed JSON
        // throws a JsonException before any RPC is sent.
        JsonNode? parameters = string.IsNullOrWhiteSpace(paramsJson)
            ? new JsonObject()
            : JsonNode.Parse(paramsJson);
        JsonRpcRequest request = JsonRpcRequest.Create(method, parameters);
        return await InvokeViaPool(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>调用原生 JSON-RPC 方法，并兼容返回 result 包装或直接结果对象。</summary>
    public async Task<string> InvokeResultRawAsync(string method, string? paramsJson = null, CancellationToken cancellationToken = default)
    {
        // Unlike InvokeRawAsync there is no early cancellation check; the token is only passed to
        // the pool.
        ObjectDisposedException.ThrowIf(disposed, this);
        EnsureConnected();
        JsonNode? parameters = string.IsNullOrWhiteSpace(paramsJson)
            ? new JsonObject()
            : JsonNode.Parse(paramsJson);
        JsonRpcRequest request = JsonRpcRequest.Create(method, parameters);
        _log.Debug($"4 SmartShare client request method={method} params_len={paramsJson?.Length ?? 0} params={paramsJson ?? "{}"} request={request.ToJsonString()}");
        string response = await InvokeViaPool(request, cancellationToken).ConfigureAwait(false);
        _log.Debug($"1 SmartShare client raw response method={method} response_len={response.Length} response={RpcLogSanitizer.RedactReceiveDirectoryPayload(response)}");
        // Callers receive the unwrapped result or a flattened error object instead of the whole
        // envelope.
        string resultText = ExtractJsonRpcResultText(response);
        _log.Debug($"SmartShare client result response method={method} result_len={resultText.Length} result={RpcLogSanitizer.RedactReceiveDirectoryPayload(resultText)}");
        return resultText;
    }

    /// <summary>调用 SmartShare JSON-RPC 方法，返回解析后的 JSON 节点。</summary>
    public JsonNode? InvokeJson(string method, JsonNode? parameters = null)
    {
        // Parsing "null" gives null, and malformed text throws a JsonException.
        return JsonNode.Parse(InvokeRaw(method, parameters));
    }

    /// <summary>调用 SmartShare JSON-RPC 方法，返回解析后的 JSON 节点。</summary>
    public async Task<JsonNode?> InvokeJsonAsync(string method, string? paramsJson = null, CancellationToken cancellationToken = default)
    {
        return JsonNode.Parse(await InvokeRawAsync(method, paramsJson, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>从 JSON-RPC 响应中提取用户可见调用应消费的 result 内容。</summary>
    private static string ExtractJsonRpcResultText(string responseText)
    {
        // Text that parses to an array or a bare value is returned unchanged, and so is JSON null,
        // which is not a JsonObject.
        if (JsonNode.Parse(responseText) is not JsonObject response)
            return responseText;

        // For example, {"id":3,"result":{"ok":true}} returns {"ok":true}. A result that is JSON
        // null fails this pattern and falls through.
        if (response["result"] is { } result)
            return result.ToJsonString();

        // For example, {"error":{"code":-32601,"message":"x"}} becomes
        // {"code":-32601,"data":null,"message":"x"}. A missing code becomes -1 and a non-string
        // message becomes "". DeepClone is required because a JSON node cannot belong to two
        // parents.
        if (response["error"] is JsonObject error)
        {
            string? errorMessage = error["message"] is JsonValue value
                && value.TryGetValue<string>(out string? text)
                    ? text
                    : string.Empty;
            return new JsonObject
            {
                ["code"] = error["code"]?.DeepClone() ?? -1,
                ["data"] = error["data"]?.DeepClone(),
                ["message"] = errorMessage
            }.ToJsonString();
        }

        // An object with neither result nor an error object, such as {"result":null}, comes back
        // as the full original text.
        return responseText;
    }

    // ========== 设备管理 ==========

    /// <summary>获取可见设备列表。</summary>
    public string GetDeviceList() => InvokeRaw("smartshare.connection.getDeviceList");

    /// <summary>获取设备中心列表，包含置顶和连接状态。</summary>
    public string GetDeviceCenterList() => InvokeRaw("smartshare.deviceCenter.getDeviceList");

    /// <summary>获取本地置顶设备列表。</summary>
    public string GetPinnedDevices() => InvokeRaw("smartshare.devicepin.getPinnedDevices");

    /// <summary>写入指定设备的本地置顶状态。</summary>
    public string SetDevicePinned(string deviceId, bool pinned)
    {
        // A null, empty or whitespace id throws before any RPC is sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        return InvokeRaw("smartshare.devicepin.setDevicePinned", new JsonObject
        {
            ["deviceId"] = deviceId,
            ["pinned"] = pinned
        });
    }

    /// <summary>连接指定设备。</summary>
    public string ConnectDevice(string idHash)
    {
        // Same early argument check as SetDevicePinned. The RPC parameter name is the lowercase
        // "idhash".
        ArgumentException.ThrowIfNullOrWhiteSpace(idHash);
        // 设备列表条目使用 `idhash` 作为连接标识，不能用设备名称替代。
        return InvokeRaw("smartshare.connection.connectDevice", new JsonObject
        {
            ["idhash"] = idHash
        });
    }

    /// <summary>断开指定设备。</summary>
    public string DisconnectDevice(string idHash)
    {
        // Rejects a blank id before the request is built, so the host never receives an empty
        // idhash.
        ArgumentException.ThrowIfNullOrWhiteSpace(idHash);
        return InvokeRaw("smartshare.connection.disconnectDevice", new JsonObject
        {
            ["idhash"] = idHash
        });
    }

    /// <summary>取消当前连接流程。</summary>
    public string CancelConnect() => InvokeRaw("smartshare.connection.cancelConnect");

    /// <summary>切换目标设备详情。</summary>
    public string SwitchDeviceInfo(string idHash)
        => InvokeRaw("smartshare.connection.switchDeviceInfo", new JsonObject { ["idhash"] = idHash });

    /// <summary>切换目标设备列表。</summary>
    public string SwitchDeviceList(string idHash)
        => InvokeRaw("smartshare.connection.switchDeviceList", new JsonObject { ["idhash"] = idHash });

    // ========== 桌面投屏 ==========

    /// <summary>打开与指定设备的桌面投屏。</summary>
    public string OpenDesktop(string deviceId, int source = 1)
        => InvokeRaw("smartshare.desktop.open", new JsonObject
        {
            ["deviceId"] = deviceId,
            ["source"] = source
        });

    /// <summary>关闭指定设备的桌面投屏连接。</summary>
    public string CloseDesktop(string deviceId)
        => InvokeRaw("smartshare.desktop.close", new JsonObject { ["deviceId"] = deviceId });

    /// <summary>查询指定设备是否有活跃桌面投屏。</summary>
    public string IsDesktopOpen(string deviceId)
        => InvokeRaw("smartshare.desktop.isDeviceScreenShare", new JsonObject { ["deviceId"] = deviceId });

    /// <summary>设置桌面投屏的追踪参数。</summary>
    public string SetDesktopTrackParameter(string source, string deviceEnableType)
        => InvokeRaw("smartshare.desktop.setTrackParameter", new JsonObject
        {
            ["source"] = source,
            ["deviceEnableType"] = deviceEnableType
        });

    // ========== Pad Extend ==========

    /// <summary>开始向指定设备发送 Pad Extend 请求。</summary>
    public string StartPadShare(string deviceId, bool canPreemptOther = true)
        => InvokeRaw("smartshare.padshare.share.start", new JsonObject
        {
            ["deviceId"] = deviceId,
            ["canPreemptOther"] = canPreemptOther
        });

    /// <summary>退出指定设备的 Pad Extend 共享。</summary>
    public string ExitPadShare(string deviceId)
        => InvokeRaw("smartshare.padshare.share.exit", new JsonObject { ["deviceId"] = deviceId });

    /// <summary>查询 Pad Extend 共享是否运行中。</summary>
    public string IsPadShareRunning()
        => InvokeRaw("smartshare.padshare.share.isRunning");

    /// <summary>在收到窗口触发后确认 Pad Extend 鼠标共享请求。</summary>
    public string ConfirmPadShareMouse(string deviceId)
        => InvokeRaw("smartshare.padshare.mouseTrigger.confirmShare", new JsonObject { ["deviceId"] = deviceId });

    /// <summary>Confirm a PadShare mouse trigger through the async RPC path.</summary>
    public async Task<bool> ConfirmPadShareMouseAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        // Unlike the blocking ConfirmPadShareMouse, this overload rejects a blank id. An error
        // response is not turned into an exception here; it goes straight to ParseOkResult.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        JsonObject parameters = new() { ["deviceId"] = deviceId };
        return ParseOkResult(
            await InvokeRawAsync("smartshare.padshare.mouseTrigger.confirmShare", parameters.ToJsonString(), cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>设置 Pad Extend 的目标显示器位置。</summary>
    public string SetPadShareMonitorPosition(int position)
        => InvokeRaw("smartshare.padshare.share.setMonitorPosition", new JsonObject { ["position"] = position });

    /// <summary>读取 Pad Extend 当前显示器位置。</summary>
    public string GetPadShareMonitorPosition()
        => InvokeRaw("smartshare.padshare.share.getMonitorPosition");

    // ========== NetCollab (车机) ==========

    /// <summary>发起指定设备的车机轨道连接。</summary>
    public string ConnectNetCollab(string devId, int phoneAutoConn = 0)
        => InvokeRaw("smartshare.netcollab.connect", new JsonObject
        {
            ["devId"] = devId,
            ["phoneAutoConn"] = phoneAutoConn
        });

    /// <summary>发起指定设备的车机轨道连接，并显式指定投屏模式。</summary>
    public string ConnectNetCollabWithMode(string devId, int phoneAutoConn = 0, int mode = 0)
        => InvokeRaw("smartshare.netcollab.connectWithMode", new JsonObject
        {
            ["devId"] = devId,
            ["phoneAutoConn"] = phoneAutoConn,
            ["mode"] = mode
        });

    /// <summary>断开指定设备的车机轨道连接。</summary>
    public string DisconnectNetCollab(string devId)
        => InvokeRaw("smartshare.netcollab.disconnect", new JsonObject { ["devId"] = devId });

    /// <summary>获取手机连接车机后是否自动恢复车机轨道投屏。</summary>
    public string GetAutoConnectCar()
        => InvokeRaw("smartshare.netcollab.getAutoConnectCar");

    /// <summary>设置手机连接车机后是否自动恢复车机轨道投屏。</summary>
    public string SetAutoConnectCar(bool autoConnected)
        => InvokeRaw("smartshare.netcollab.setAutoConnectCar", new JsonObject
        {
            ["autoConnected"] = autoConnected
        });
}
