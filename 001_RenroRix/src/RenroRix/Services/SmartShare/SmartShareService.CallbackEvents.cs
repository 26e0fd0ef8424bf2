/*
 * Turns callback notifications from the native side into typed C# events, and handles the earphone
 * auto-connect write and callback teardown. OnCallbackEvent parses each JSON event and picks a
 * handler by method-name prefix. Each handler strips its prefix, reads fields with defaults for
 * missing ones, and raises the matching event. The raw JSON is then raised again through
 * CallbackEventReceived, even when parsing or handling failed. Handlers share some state between
 * calls: _nfcShareFileCount carries a count from the NFC started/arrived events to the succeeded
 * event, _knownDevices is changed under its own lock, and the pending net-collab connect request
 * is stored and cleared. UnregisterCallback must run before StopCallbackBridge, which nulls the
 * bridge that UnregisterCallback needs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using RenroRix.Services.SmartShare.Rpc;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// 独立互传（SmartShare）服务门面，和任何 COA 风格服务无继承关系。
/// </summary>
public sealed partial class SmartShareService : IDisposable
{

    /// <summary>
    /// 设置耳机自动连接开关。native 的官方入口会继续调用 audioManager。
    /// </summary>
    public async Task<bool> SetEarphoneAutoConnectEnabledAsync(
        int localId, bool enabled, CancellationToken cancellationToken = default)
    {
        // A zero or negative localId is rejected before any RPC is sent, so the native side never
        // sees an invalid id.
        if (localId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(localId));
        }

        // InvokeRawAsync takes JSON text, so the parameters are built as a JsonObject and
        // serialized with ToJsonString.
        var parameters = new JsonObject
        {
            ["localId"] = localId,
            ["enable"] = enabled,
        };
        var response = await InvokeRawAsync(
            "smartshare.earphone.devices.enableAutoFlow",
            parameters.ToJsonString(),
            cancellationToken).ConfigureAwait(false);
        // A failed set returns false straight away without the read-back below, so only an
        // accepted write is checked against native state.
        if (!ParseOkResult(response))
        {
            return false;
        }

        // set 成功只代表 AudioDevice.setAutoPossible 已写入 native 状态。最坏场景下，
        // Privileged 写入已经完成但 MG 在返回前崩溃；get 会把真实 native 值对账到调用方，
        // 并在 UI 正常启动后向双方广播，避免开关永久停在“正在保存”。
        var persisted = await GetEarphoneAutoConnectEnabledAsync(localId, cancellationToken)
            .ConfigureAwait(false);
        // The result compares the read-back value with the requested one. For example, if enabled
        // is true and the get returns false, the method reports false even though the set returned
        // ok.
        return persisted == enabled;
    }

    /// <summary>
    /// Does nothing when there is no connection or no bridge. It blocks synchronously on the pool
    /// call with CancellationToken.None and request id 1, and any exception is swallowed so that
    /// teardown is never interrupted by a failed unregister. It reads callbackBridge, so calling it
    /// after StopCallbackBridge makes it return early.
    /// </summary>
    private void UnregisterCallback()
    {
        if (!connected || callbackBridge is null) return;
        try
        {
            var p = new System.Text.Json.Nodes.JsonObject
            {
                ["clientId"] = callbackBridge.ClientId,
            };
            _pool.InvokeAsync(JsonRpcRequest.Create("smartshare.callback.unregister", p, 1), CancellationToken.None)
                 .GetAwaiter().GetResult();
        }
        catch { }
    }

    /// <summary>
    /// All changes to shared callback state happen under _callbackSync. The generation counter is
    /// incremented, pending net-collab recovery is reset, and the bridge reference is detached.
    /// Dispose runs only after the lock is released, so the bridge's teardown never runs while
    /// _callbackSync is held.
    /// </summary>
    private void StopCallbackBridge()
    {
        CallbackBridge? bridge;
        lock (_callbackSync)
        {
            _callbackGeneration++;
            ResetPendingNetCollabConnectRecovery();
            // Taking the reference and setting the field to null in one locked step means only one
            // caller gets the bridge. A second concurrent call sees null, and bridge?.Dispose does
            // nothing.
            bridge = callbackBridge;
            callbackBridge = null;
        }

        bridge?.Dispose();
    }

    /// <summary>
    /// Runs once for each raw callback JSON. The first matching branch handles the event, and
    /// unknown method names fall through without any handling. Whatever happens inside the try
    /// block, the raw text is forwarded at the end.
    /// </summary>
    private void OnCallbackEvent(string eventJson)
    {
        try
        {
            // Malformed JSON makes Parse throw; the catch below turns that into a warning log, and
            // the raw text is still forwarded.
            JsonDocument doc = JsonDocument.Parse(eventJson);
            JsonElement root = doc.RootElement;
            // A missing "method" gives an empty string. It matches no branch, so the event reaches
            // subscribers only through CallbackEventReceived.
            var method = root.TryGetProperty("method", out var m) ? ReadString(m) : string.Empty;
            // When "params" is absent this stays a default JsonElement with ValueKind Undefined.
            // Handlers that call TryGetProperty on it throw InvalidOperationException, and that
            // exception ends up in the catch below.
            JsonElement parameters = root.TryGetProperty("params", out var p) ? p : default;

            if (method.StartsWith("smartshare.connection.event.", StringComparison.Ordinal))
            {
                HandleConnectionEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.deviceCenter.event.", StringComparison.Ordinal))
            {
                HandleDeviceCenterEvent(method, parameters);
            }
            else if (method == "smartshare.devicepin.event.pinnedDevicesChanged")
            {
                _log.Debug(
                    $"devicepin.pinnedDevicesChanged received: payloadKind={parameters.ValueKind}");
                // A null parse result is only logged; PinnedDevicesChanged is raised only with a
                // parsed snapshot.
                var snapshot = PinnedDevicesProtocol.Parse(parameters);
                if (snapshot is null)
                {
                    _log.Warn(
                        $"devicepin.pinnedDevicesChanged ignored: parse failed, "
                        + $"payloadKind={parameters.ValueKind}");
                }
                else
                {
                    _log.Info(
                        "devicepin.pinnedDevicesChanged parsed: "
                        + DescribePinnedSnapshot(snapshot));
                    PinnedDevicesChanged?.Invoke(snapshot);
                }
            }
            else if (method == "smartshare.brivaTro.event.loginSuccess")
            {
                // The ValueKind check comes before TryGetProperty, so a missing or non-object
                // params gives an empty id here instead of throwing.
                var accountId = parameters.ValueKind == JsonValueKind.Object
                    && parameters.TryGetProperty("brivaTroId", out var v)
                        ? ReadString(v)
                        : string.Empty;
                // A null result means no usable account id. That case still continues to the
                // invoke below, so subscribers clear state.
                var normalizedAccountId = PinnedAccountChangePolicy.NormalizeLoginSuccessAccountId(
                    accountId);
                if (normalizedAccountId is null)
                {
                    _log.Warn("brivaTro.loginSuccess: account id is empty, clearing pinned account state");
                }
                else
                {
                    _log.Info(
                        "brivaTro.loginSuccess: account=" + MaskId(normalizedAccountId));
                }
                // A login with an empty id and a logout both reach subscribers as
                // PinnedAccountChanged(null).
                PinnedAccountChanged?.Invoke(normalizedAccountId);
            }
            else if (method == "smartshare.brivaTro.event.logout")
            {
                _log.Info("brivaTro.logout: clearing pinned account state");
                PinnedAccountChanged?.Invoke(null);
            }
            else if (method.StartsWith("smartshare.hwRadio.event.", StringComparison.Ordinal))
            {
                HandleHwRadioEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.lowPowerNotification.event.", StringComparison.Ordinal))
            {
                HandleLowPowerNotificationEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.lanvira.event.", StringComparison.Ordinal))
            {
                HandleLanviRaEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.earphone.event.", StringComparison.Ordinal))
            {
                HandleEarphoneEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.deviceInfo.event.", StringComparison.Ordinal))
            {
                HandleDeviceInfoEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.deviceRing.event.", StringComparison.Ordinal))
            {
                HandleDeviceRingEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.relayBox.event.", StringComparison.Ordinal))
            {
                HandleRelayBoxEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.desktop.event.", StringComparison.Ordinal))
            {
                HandleDesktopEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.netcollab.event.", StringComparison.Ordinal))
            {
                HandleNetCollabEvent(method, parameters);
            }
            else if (method.StartsWith(
                "smartshare.padshare.event.mouseTrigger.",
                StringComparison.Ordinal))
            {
                // This mouseTrigger test must stay above the general padshare prefix. For example,
                // "smartshare.padshare.event.mouseTrigger.x" starts with both prefixes and would
                // otherwise be sent to HandlePadShareEvent.
                HandleMouseTriggerEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.padshare.event.", StringComparison.Ordinal))
            {
                HandlePadShareEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.power.event.", StringComparison.Ordinal))
            {
                HandlePowerEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.miracast.event.", StringComparison.Ordinal))
            {
                HandleMiracastEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.telephoneCooperation.event.", StringComparison.Ordinal))
            {
                HandleTelephoneCooperationEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.cameraCooperation.event.", StringComparison.Ordinal))
            {
                HandleCameraCooperationEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.handoff.event.", StringComparison.Ordinal))
            {
                HandleHandoffEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.audioShare.event.", StringComparison.Ordinal))
            {
                HandleAudioShareEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.nfcShare.event.", StringComparison.Ordinal))
            {
                HandleNfcShareEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.distributedFile.event.", StringComparison.Ordinal))
            {
                HandleDistributedFileEvent(method, parameters);
            }
            else if (method.StartsWith("smartshare.firewall.event.", StringComparison.Ordinal))
            {
                HandleFirewallEvent(method, parameters);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from parsing or from any handler end here. The message is passed through
            // AppLog.MaskMessage before logging, and the exception object is attached.
            _log.Warn("OnCallbackEvent parse failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message), ex);
        }

        // This sits outside the try block, so subscribers get every event, including unrecognized
        // and malformed ones. An exception thrown by a subscriber here is not caught by this
        // method.
        CallbackEventReceived?.Invoke(eventJson);
    }

    private void HandleLowPowerNotificationEvent(string method, JsonElement parameters)
    {
        // The range slice removes the prefix. OnCallbackEvent calls this only after StartsWith
        // matched, so the slice is always within the string. For example,
        // "smartshare.lowPowerNotification.event.arrived" becomes "arrived".
        var eventName = method[
            "smartshare.lowPowerNotification.event.".Length..];
        // The switch has no default, so unknown event names are dropped with no log.
        switch (eventName)
        {
            case "arrived":
            {
                var arrived = LowPowerNotificationProtocol.ParseArrived(parameters);
                // The event is raised before the log line, so the log is skipped if a subscriber
                // throws.
                LowPowerNotificationArrived?.Invoke(arrived);
                _log.Info(
                    $"LowPowerNotificationArrived: device={AppLog.MaskMessage(arrived.DeviceName)}, "
                    + $"level={arrived.Level}, estimatedMinutes={arrived.EstimatedMinutes}");
                break;
            }

            case "powerSavingModeActivated":
            {
                var activated = LowPowerNotificationProtocol
                    .ParsePowerSavingModeActivated(parameters);
                LowPowerNotificationPowerSavingModeActivated?.Invoke(activated);
                _log.Info(
                    "LowPowerNotificationPowerSavingModeActivated: device="
                    + AppLog.MaskMessage(activated.DeviceName));
                break;
            }

            case "lyraChannelDisconnected":
            {
                // This case carries no payload, so params is not read.
                LowPowerNotificationChannelDisconnected?.Invoke();
                _log.Info("LowPowerNotificationChannelDisconnected");
                break;
            }
        }
    }

    private void HandleTelephoneCooperationEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.telephoneCooperation.event.".Length..];
        // Each case passes the protocol parser's result straight to its event. The "teleToast"
        // name maps to the exception event, not to the toast-show event. Unknown names are
        // ignored.
        switch (eventName)
        {
            case "phoneToastShow":
            {
                TelephoneToastShowReceived?.Invoke(
                    TelephoneCooperationProtocol.ParseToastShow(parameters));
                break;
            }
            case "teleActive":
            {
                TelephoneActiveReceived?.Invoke(
                    TelephoneCooperationProtocol.ParseActive(parameters));
                break;
            }
            case "contactNameUpdate":
            {
                TelephoneContactNameUpdated?.Invoke(
                    TelephoneCooperationProtocol.ParseContactNameUpdate(parameters));
                break;
            }
            case "teleTimeUpdate":
            {
                TelephoneTimeUpdated?.Invoke(
                    TelephoneCooperationProtocol.ParseTimeUpdate(parameters));
                break;
            }
            case "phoneToastClose":
            {
                TelephoneToastClosed?.Invoke(
                    TelephoneCooperationProtocol.ParseToastClose(parameters));
                break;
            }
            case "teleToast":
            {
                TelephoneToastExceptionReceived?.Invoke(
                    TelephoneCooperationProtocol.ParseToastException(parameters));
                break;
            }
        }
    }

    private void HandleDesktopEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.desktop.event.".Length..];
        switch (eventName)
        {
            case "deviceScreenShareOpened":
            {
                // A missing deviceId gives an empty string, and a missing state gives -1 before
                // mapping.
                string deviceId = parameters.TryGetProperty("deviceId", out var d)
                                  ? ReadString(d) : string.Empty;
                int rawState = parameters.TryGetProperty("state", out var a)
                                   ? ReadInt32(a) : -1;
                var desktopState = SmartShareProtocol.ParseDesktopShareState(rawState);
                // The state-change event needs both a non-blank device id and a known state. The
                // log line below is written in every case, with both the mapped and the raw value,
                // e.g. "state=Unknown(-1)".
                if (!string.IsNullOrWhiteSpace(deviceId)
                    && desktopState != DesktopShareRuntimeState.Unknown)
                {
                    DesktopScreenShareStateChanged?.Invoke(deviceId, desktopState);
                }
                _log.Info(
                    $"desktop.deviceScreenShareOpened: {MaskId(deviceId)}, "
                    + $"state={desktopState}({rawState})");
                break;
            }
            case "showRemoteSwitchOffWindow":
            {
                DesktopSwitchOffWindowRequested?.Invoke();
                _log.Info("desktop.showRemoteSwitchOffWindow received");
                break;
            }
            case "phoneAppUninstalled":
            {
                DesktopPhoneAppUninstalledRequested?.Invoke();
                _log.Info("desktop.phoneAppUninstalled received");
                break;
            }
            case "maxScreenWarning":
            {
                DesktopMaxScreenWarningRequested?.Invoke();
                _log.Info("desktop.maxScreenWarning received");
                break;
            }
            case "unSupportScreenShare":
            {
                DesktopUnsupportedScreenShareRequested?.Invoke();
                _log.Info("desktop.unSupportScreenShare received");
                break;
            }
            case "screenShareConflict":
            {
                DesktopScreenShareConflictRequested?.Invoke();
                _log.Info("desktop.screenShareConflict received");
                break;
            }
            case "screenSharePermission":
            {
                string deviceName = parameters.TryGetProperty("deviceName", out var name)
                                    ? ReadString(name) : string.Empty;
                DesktopScreenSharePermissionRequested?.Invoke(deviceName);
                _log.Info("desktop.screenSharePermission received");
                break;
            }
            case "showPhoneSettingClosedTip":
            {
                DesktopPhoneSettingClosedTipRequested?.Invoke();
                _log.Info("desktop.showPhoneSettingClosedTip received");
                break;
            }
            // Both spellings of the event name reach the same event, and the log echoes whichever
            // spelling arrived.
            case "showAPUsedWindow":
            case "showApUsedWindow":
            {
                DesktopApUsedWindowRequested?.Invoke();
                _log.Info("desktop." + eventName + " received");
                break;
            }
            case "showRunPinAppTips":
            {
                // A missing type defaults to 0 and is still forwarded.
                int type = parameters.TryGetProperty("type", out var tipType)
                           ? ReadInt32(tipType) : 0;
                DesktopRunPinAppTipsRequested?.Invoke(type);
                _log.Info($"desktop.showRunPinAppTips received, type={type}");
                break;
            }
        }
    }

    private void HandleAudioShareEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.audioShare.event.".Length..];
        switch (eventName)
        {
            case "showAudioMsg":
            {
                // Device-name extraction is delegated to AudioShareProtocol, unlike the inline
                // TryGetProperty reads used elsewhere in this file.
                var deviceName = AudioShareProtocol.ReadDeviceName(parameters);
                AudioShareShowMsg?.Invoke(deviceName);
                _log.Info("audioShare.showAudioMsg: device=" + AppLog.MaskMessage(deviceName));
                break;
            }
            case "closeAudioMsg":
            {
                AudioShareCloseMsg?.Invoke();
                _log.Info("audioShare.closeAudioMsg");
                break;
            }
        }
    }

    private void HandleNfcShareEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.nfcShare.event.".Length..];
        switch (eventName)
        {
            case "started":
            {
                // "started" only records the count and raises no event. "arrived" records it and
                // raises NfcShareArrived. "succeeded" reuses the stored value because it never
                // reads a count of its own. For example, started with count=3 and then succeeded
                // reports 3.
                var count = parameters.TryGetProperty("count", out var countElement)
                    ? ReadInt32(countElement) : 0;
                var deviceName = parameters.TryGetProperty("deviceName", out var name)
                    ? ReadString(name) : string.Empty;
                // A missing count stores 0, which replaces any earlier value.
                _nfcShareFileCount = count;
                _log.Info($"nfcShare.started: count={count}, device={AppLog.MaskMessage(deviceName)}");
                break;
            }

            case "arrived":
            {
                var count = parameters.TryGetProperty("count", out var countElement)
                    ? ReadInt32(countElement) : 0;
                var deviceId = ReadDeviceId(parameters);
                var deviceName = parameters.TryGetProperty("deviceName", out var name)
                    ? ReadString(name) : string.Empty;
                _nfcShareFileCount = count;
                NfcShareArrived?.Invoke(count, deviceId, deviceName);
                _log.Info($"nfcShare.arrived: count={count}, device={AppLog.MaskMessage(deviceName)}");
                break;
            }

            case "failed":
            {
                // "failed" leaves _nfcShareFileCount unchanged, so a later succeeded still reports
                // the last stored count.
                var deviceId = ReadDeviceId(parameters);
                var deviceName = parameters.TryGetProperty("deviceName", out var name)
                    ? ReadString(name) : string.Empty;
                NfcShareFailed?.Invoke(deviceId, deviceName);
                _log.Info("nfcShare.failed: device=" + AppLog.MaskMessage(deviceName));
                break;
            }

            case "succeeded":
            {
                var deviceId = ReadDeviceId(parameters);
                var deviceName = parameters.TryGetProperty("deviceName", out var name)
                    ? ReadString(name) : string.Empty;
                // The count comes from the last started or arrived event, not from this payload.
                NfcShareSucceeded?.Invoke(_nfcShareFileCount, deviceId, deviceName);
                _log.Info($"nfcShare.succeeded: count={_nfcShareFileCount}, device={AppLog.MaskMessage(deviceName)}");
                break;
            }
        }
    }

    private void HandleDistributedFileEvent(string method, JsonElement parameters)
    {
        // Method-to-kind mapping is delegated to DistributedFileProtocol. Unlike the other
        // handlers, an unknown name here is logged as a warning before returning.
        if (!DistributedFileProtocol.TryGetCallbackKind(method, out var kind))
        {
            _log.Warn("Unknown distributed file callback: " + method);
            return;
        }

        switch (kind)
        {
            case DistributedFileCallbackKind.ServerOpenClose:
            {
                var deviceId = ReadDeviceId(parameters);
                // A missing "open" is read as closed (false).
                var open = parameters.TryGetProperty("open", out var openElement)
                    && ReadBoolean(openElement);
                DistributedFileServerStateChanged?.Invoke(
                    new DistributedFileServerStateChange(deviceId, open));
                _log.Info(
                    $"distributedFile.server.openClose: device={MaskId(deviceId)}, open={open}");
                break;
            }

            case DistributedFileCallbackKind.ShowToast:
            {
                var id = parameters.TryGetProperty("id", out var idElement)
                    ? ReadInt32(idElement) : 0;
                var title = parameters.TryGetProperty("title", out var titleElement)
                    ? ReadString(titleElement) : string.Empty;
                var content = parameters.TryGetProperty("content", out var contentElement)
                    ? ReadString(contentElement) : string.Empty;
                var deviceType = parameters.TryGetProperty("deviceType", out var deviceTypeElement)
                    ? ReadInt32(deviceTypeElement) : 0;
                var deviceId = ReadDeviceId(parameters);
                // The integer deviceType is cast to the enum directly, so any value, including one
                // with no named member, is passed on unchanged.
                DistributedFileShowToast?.Invoke(new DistributedFileToastRequest(
                    id,
                    title,
                    content,
                    (DistributedFileDeviceType)deviceType,
                    deviceId));
                _log.Info(
                    $"distributedFile.distFile.showToast: id={id}, "
                    + $"device_type={deviceType}, title={AppLog.MaskMessage(title)}");
                break;
            }

            case DistributedFileCallbackKind.ShowP2PConflictToast:
            {
                var deviceName = parameters.TryGetProperty("deviceName", out var nameElement)
                    ? ReadString(nameElement) : string.Empty;
                var type = parameters.TryGetProperty("type", out var typeElement)
                    ? ReadInt32(typeElement) : 0;
                // The raw session type is mapped to a business type, and the log keeps both values
                // for comparison.
                var businessType = DistributedFileProtocol.ParseConflictBusinessType(type);
                DistributedFileP2PConflict?.Invoke(
                    new DistributedFileP2PConflictRequest(deviceName, businessType));
                _log.Info(
                    $"distributedFile.distFile.showP2PConflictToast: "
                    + $"device={AppLog.MaskMessage(deviceName)}, "
                    + $"session_type={type}, business={businessType}");
                break;
            }

            case DistributedFileCallbackKind.ShowPermissionAuthenticationToast:
            {
                var deviceName = parameters.TryGetProperty("deviceName", out var nameElement)
                    ? ReadString(nameElement) : string.Empty;
                var type = parameters.TryGetProperty("type", out var typeElement)
                    ? ReadInt32(typeElement) : 0;
                // Same direct cast as the toast case: a missing type becomes dialog type 0.
                var dialogType = (NorsaFenDialogType)type;
                NorsaFenPermissionAuthenticationRequested?.Invoke(
                    new NorsaFenPermissionAuthenticationRequest(deviceName, dialogType));
                _log.Info(
                    $"distributedFile.norsaFen.showPermissionAuthenticationToast: "
                    + $"device={AppLog.MaskMessage(deviceName)}, type={dialogType}({type})");
                break;
            }

            case DistributedFileCallbackKind.ClosePermissionAuthenticationToast:
            {
                var type = parameters.TryGetProperty("type", out var typeElement)
                    ? ReadInt32(typeElement) : 0;
                var dialogType = (NorsaFenDialogType)type;
                // The close request carries only the dialog type; no device is identified.
                NorsaFenPermissionAuthenticationCloseRequested?.Invoke(dialogType);
                _log.Info(
                    $"distributedFile.norsaFen.closePermissionAuthenticationToast: "
                    + $"type={dialogType}({type})");
                break;
            }
        }
    }

    private void HandleNetCollabEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.netcollab.event.".Length..];
        switch (eventName)
        {
            case "status":
            {
                // The device key here is "devId", not the "deviceId" used by other handlers.
                var deviceId = parameters.TryGetProperty("devId", out var deviceElement)
                    ? ReadString(deviceElement)
                    : string.Empty;
                // A missing status becomes -1 before ParseNetCollabState maps it.
                var rawStatus = parameters.TryGetProperty("status", out var statusElement)
                    ? ReadInt32(statusElement)
                    : -1;
                var status = SmartShareProtocol.ParseNetCollabState(rawStatus);
                var error = parameters.TryGetProperty("error", out var errorElement)
                    ? ReadInt32(errorElement)
                    : 0;
                var errorString = parameters.TryGetProperty("errorString", out var messageElement)
                    ? ReadString(messageElement)
                    : string.Empty;
                // The state event needs a non-blank device id. The log line is written either way.
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    NetCollabStateChanged?.Invoke(
                        new NetCollabStateChange(deviceId, status, error, errorString));
                }

                _log.Info(
                    $"netcollab.status: {MaskId(deviceId)}, status={status}({rawStatus}), error={error}");
                break;
            }

            case "initiateConnect":
            {
                var deviceId = parameters.TryGetProperty("devId", out var deviceElement)
                    ? ReadString(deviceElement)
                    : string.Empty;
                // requestId is kept only when it is a number that fits in Int64 and is positive.
                // Otherwise it becomes 0: for example 42 stays 42, while -3, 1.5 or a missing
                // field all give 0.
                long requestId = parameters.TryGetProperty("requestId", out var requestElement)
                    && requestElement.TryGetInt64(out var parsedRequestId)
                    && parsedRequestId > 0
                        ? parsedRequestId
                        : 0;
                // A pending request is stored only with a device id, tagged with source
                // "callback". A blank id is only logged.
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    StorePendingNetCollabConnectRequest(
                        new PendingNetCollabConnectRequest(requestId, deviceId),
                        "callback");
                }

                _log.Info($"netcollab.initiateConnect: {MaskId(deviceId)}, requestId={requestId}");
                break;
            }

            case "terminateConnect":
            {
                var setTime = parameters.TryGetProperty("setTime", out var setTimeElement)
                    && ReadBoolean(setTimeElement);
                // The order is: termination event, clear the pending request, then a Disconnected
                // state with an empty device id. Subscribers of the terminated event therefore run
                // before the pending request is gone.
                NetCollabConnectTerminated?.Invoke(setTime);
                ClearPendingNetCollabConnectRequest();
                NetCollabStateChanged?.Invoke(
                    new NetCollabStateChange(
                        string.Empty,
                        NetCollabRuntimeState.Disconnected));
                _log.Info($"netcollab.terminateConnect: setTime={setTime}");
                break;
            }

            case "deviceRemove":
            {
                var deviceId = parameters.TryGetProperty("devId", out var deviceElement)
                    ? ReadString(deviceElement)
                    : string.Empty;
                // Disconnected is raised only when a pending request for this device was cleared,
                // i.e. the clear call returned true. Removing any other device changes nothing.
                if (!string.IsNullOrWhiteSpace(deviceId)
                    && ClearPendingNetCollabConnectRequest(deviceId))
                {
                    NetCollabStateChanged?.Invoke(
                        new NetCollabStateChange(
                            string.Empty,
                            NetCollabRuntimeState.Disconnected));
                }

                _log.Info($"netcollab.deviceRemove: {MaskId(deviceId)}");
                break;
            }

            case "deviceUpdate":
            {
                // Without an object "device" property the update is ignored entirely, including
                // the offline check below.
                if (!parameters.TryGetProperty("device", out var deviceElement)
                    || deviceElement.ValueKind != JsonValueKind.Object)
                {
                    break;
                }

                var deviceId = deviceElement.TryGetProperty("devId", out var idElement)
                    ? ReadString(idElement)
                    : string.Empty;
                var hasOnline = deviceElement.TryGetProperty("devOnline", out var onlineElement);
                var name = deviceElement.TryGetProperty("name", out var nameElement)
                    ? ReadString(nameElement)
                    : string.Empty;
                // The snapshot copy is taken under the lock and published after the lock is
                // released, so subscribers get a stable list.
                List<SmartShareDevice>? updatedSnapshot = null;
                lock (_knownDevices)
                {
                    // Devices are matched by IdHash against devId. The first match wins.
                    var existing = _knownDevices.FirstOrDefault(d => d.IdHash == deviceId);
                    // A rename happens only for a known device with a non-empty name that differs
                    // from the stored one. An empty or unchanged name leaves the list alone.
                    if (existing is not null
                        && !string.IsNullOrEmpty(name)
                        && existing.Name != name)
                    {
                        // The record copy from the with expression replaces the old entry at the
                        // same index, so list order is kept.
                        var updated = existing with { Name = name };
                        var index = _knownDevices.IndexOf(existing);
                        _knownDevices[index] = updated;
                        updatedSnapshot = new List<SmartShareDevice>(_knownDevices);
                    }

                    // This offline check is separate from the rename: devOnline must be present
                    // and false, and a pending request for that device must be cleared. It applies
                    // even to devices not in _knownDevices.
                    if (hasOnline
                        && !ReadBoolean(onlineElement)
                        && !string.IsNullOrWhiteSpace(deviceId)
                        && ClearPendingNetCollabConnectRequest(deviceId))
                    {
                        NetCollabStateChanged?.Invoke(
                            new NetCollabStateChange(
                                string.Empty,
                                NetCollabRuntimeState.Disconnected));
                    }
                }

                // With no rename, the handler stops here even if an offline disconnect was raised
                // above. The list is republished and NetCollabDeviceNameChanged is raised only for
                // an actual rename.
                if (updatedSnapshot is null)
                {
                    break;
                }

                PublishDeviceCenterList(updatedSnapshot);
                NetCollabDeviceNameChanged?.Invoke(deviceId, name);
                break;
            }

            // Both toast variants share one publisher; the event name only changes the log text.
            case "toast":
                PublishNetCollabToast("toast", parameters);
                break;
            case "toastWithData":
                PublishNetCollabToast("toastWithData", parameters);
                break;
        }
    }

    private void PublishNetCollabToast(string eventName, JsonElement parameters)
    {
        // A null parse result means the payload was rejected. Only a warning is logged, and no
        // toast event is raised.
        var message = SmartShareProtocol.ParseNetCollabToast(parameters);
        if (message is null)
        {
            _log.Warn($"netcollab.{eventName}: invalid toast payload");
            return;
        }

        NetCollabToast?.Invoke(message);
        // A missing device type is logged as "none".
        _log.Info(
            $"netcollab.{eventName}: type={message.Type}, "
            + $"deviceType={message.DeviceType?.ToString() ?? "none"}");
    }

    private void HandleFirewallEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.firewall.event.".Length..];
        // Only "promptRepair" is handled; other firewall event names are ignored. A missing "show"
        // is read as false.
        if (eventName == "promptRepair")
        {
            var show = parameters.TryGetProperty("show", out var showElement)
                && ReadBoolean(showElement);
            FirewallPromptRepair?.Invoke(show);
            _log.Info($"firewall.promptRepair: show={show}");
        }
    }

}
