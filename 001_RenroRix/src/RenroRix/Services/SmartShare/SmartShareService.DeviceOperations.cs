/*
 * Turns device actions into SmartShare method names with JSON parameter objects and sends them
 * through InvokeRawAsync, or InvokeViaPool for the pin write. Most actions reduce the reply to a
 * bool with ParseOkResult. The pin write logs each stage under one operation id, and on acceptance
 * it can re-read and publish the device-center list. The NetCollab methods raise events and work
 * with a pending-connect coordinator; a pending request is cleared only after SmartShare accepts
 * the call. The `_knownDevices` list is shared state guarded by locking on the list itself, and
 * each mutation helper merges incoming records into existing ones and returns a copy taken inside
 * the lock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RenroRix.ControlCenter.Services;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// SmartShare business facade over the native bridge: device pinning, desktop and
/// PadShare sharing, NetCollab connections, Miracast casting and the known-device list.
/// </summary>
public sealed partial class SmartShareService : IDisposable
{
    /// <summary>Sets the effective desktop-icon pinned state through SmartShare
    /// `devicepin.setDevicePinned`.
    ///
    /// <para>The service owns the protocol call and the post-write refresh/publish
    /// boundary: the successful SmartShare response and the `getDeviceCenterList`
    /// refresh are observable as a single log sequence.</para>
    ///
    /// <para>The refresh is best-effort.  If SmartShare accepted the write but
    /// the immediate list read fails or returns no devices, the caller must not
    /// roll back a persisted protocol change that already succeeded; the UI can
    /// fall back to its local state while diagnostics show the refresh failure.</para>
    /// </summary>
    public async Task<bool> SetDevicePinnedAsync(
        string deviceId,
        bool pinned,
        bool refreshAfterSuccess = true)
    {
        // Argument validation runs first, so a blank id throws ArgumentException even on a
        // disposed service; the disposal and connection checks both run before any request is
        // built.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ObjectDisposedException.ThrowIf(this.disposed, this);
        this.EnsureConnected();

        // One id ties together the started, failed or rejected, snapshot, refresh and completed
        // log lines; it is also passed to the refresh so those entries share it.
        var operationId = CreateDiagnosticOperationId();
        _log.Info(
            $"devicepin.setDevicePinned started: op={operationId}, " +
            $"device={MaskId(deviceId)}, desiredPinned={pinned}");

        // Unlike the other operations here, this request has a fixed JSON-RPC id of 1 and is sent
        // through InvokeViaPool with CancellationToken.None, so the caller cannot cancel the write
        // once it starts.
        var request = JsonRpcRequest.Create(
            "smartshare.devicepin.setDevicePinned",
            new JsonObject
            {
                ["deviceId"] = deviceId,
                ["pinned"] = pinned
            },
            id: 1);
        string response;
        try
        {
            response = await this.InvokeViaPool(request, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn(
                $"devicepin.setDevicePinned failed: op={operationId}, " +
                $"device={MaskId(deviceId)}, desiredPinned={pinned}, " +
                $"error={ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            // Transport exceptions are logged and rethrown, so the caller sees them. A protocol
            // rejection, by contrast, returns false just below.
            throw;
        }

        // A reply that ParseOkResult does not accept counts as a rejection: the method returns
        // false, and no snapshot parse or refresh happens.
        if (!ParseOkResult(response))
        {
            _log.Warn(
                $"devicepin.setDevicePinned rejected: op={operationId}, " +
                $"device={MaskId(deviceId)}, desiredPinned={pinned}");
            return false;
        }

        // The setter reply also carries a pinned-device snapshot. Parsing it only feeds
        // diagnostics; a null result is logged but does not change the returned true.
        var pinnedSnapshot = PinnedDevicesProtocol.Parse(response);
        if (pinnedSnapshot is not null)
        {
            _log.Info("devicepin.setDevicePinned snapshot: op=" + operationId + ", " + DescribePinnedSnapshot(pinnedSnapshot));
        }
        else
        {
            _log.Warn(
                $"devicepin.setDevicePinned response snapshot parse failed: op={operationId}, " +
                $"device={MaskId(deviceId)}");
        }

        // With refreshAfterSuccess false there is no list read and no publish, and listeners hear
        // nothing from this call. The method still returns true.
        if (refreshAfterSuccess)
        {
            // The refresh catches its own exceptions, so awaiting it cannot turn an accepted write
            // into a thrown failure.
            await this.RefreshDeviceCenterListAfterPinnedAsync(operationId).ConfigureAwait(false);
        }

        _log.Info(
            $"devicepin.setDevicePinned completed: op={operationId}, " +
            $"device={MaskId(deviceId)}, desiredPinned={pinned}, " +
            $"refreshAfterSuccess={refreshAfterSuccess}");
        return true;
    }


    /// <summary>Refresh the device-center list after a SmartShare state write,
    /// then publish it to the device-list listeners.
    ///
    /// <para>The refresh is intentionally best-effort: once SmartShare has accepted
    /// the setter, callers should not treat a subsequent list read failure as a
    /// failed operation.  If the refresh returns no devices, existing UI state
    /// remains authoritative and is not overwritten with an empty list.</para>
    /// </summary>
    internal async Task RefreshDeviceCenterListAfterPinnedAsync(string? operationId = null)
    {
        // Callers outside the pin path may omit the id; a fresh one is then created so the refresh
        // log lines still share an id.
        var op = operationId ?? CreateDiagnosticOperationId();
        _log.Debug($"devicepin.deviceCenterRefresh started: op={op}");
        try
        {
            var devices = await this.GetDeviceCenterListAsync().ConfigureAwait(false);

            // An empty post-write read must not erase an already successful
            // setter result; only a non-empty list is published.
            if (devices.Count > 0)
            {
                // A non-empty list reaches both DeviceListChanged and DeviceCenterListChanged
                // through PublishDeviceCenterList.
                PublishDeviceCenterList(devices);
            }
            // The published flag in the log records whether listeners were notified; for example,
            // a read with zero devices logs deviceCount=0, published=False.
            _log.Info(
                $"devicepin.deviceCenterRefresh completed: op={op}, " +
                $"deviceCount={devices.Count}, published={devices.Count > 0}");
        }
        catch (Exception ex)
        {
            // Any exception is caught and logged but never rethrown, including one thrown by a
            // list-changed handler during publishing.
            _log.Warn(
                $"devicepin.deviceCenterRefresh failed: op={op}, " +
                $"error={ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    /// <summary>Opens a device desktop page using the `smartshare.desktop.open` protocol.</summary>
    /// <param name="idhash">SmartShare device id/idhash.</param>
    /// <param name="source">Open source selector passed to SmartShare.</param>
    /// <returns>True when the SmartShare module returned an ok JSON result.</returns>
    public async Task<bool> OpenDesktopAsync(string idhash, int source = 1)
    {
        // The desktop, PadShare and cooperation calls share one pattern: build a JsonObject,
        // serialize it, send it by method name, and return ParseOkResult. These calls key the
        // device as "deviceId", NetCollab uses "devId", and Miracast uses "idhash"; the key names
        // belong to each protocol and must stay as they are.
        var parameters = new JsonObject
        {
            ["deviceId"] = idhash,
            ["source"] = source
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.desktop.open", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Closes a device desktop/cooperation share using `smartshare.desktop.close`.</summary>
    public async Task<bool> CloseDesktopAsync(string idhash)
    {
        // Closing sends only the device id, with no source selector.
        var parameters = new JsonObject
        {
            ["deviceId"] = idhash
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.desktop.close", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Starts PadShare sharing via `smartshare.padshare.share.start`.</summary>
    public async Task<bool> StartPadShareAsync(string idhash, bool canPreemptOther = true)
    {
        // canPreemptOther defaults to true, so callers that leave it out ask to preempt another
        // share.
        var parameters = new JsonObject
        {
            ["deviceId"] = idhash,
            ["canPreemptOther"] = canPreemptOther
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.padshare.share.start", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Stops PadShare sharing via `smartshare.padshare.share.exit`.</summary>
    public async Task<bool> ExitPadShareAsync(string idhash)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = idhash
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.padshare.share.exit", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Starts PAD cooperation mode via `smartshare.padshare.coop.dropToPad`.</summary>
    public async Task<bool> StartPadCooperationAsync(string idhash, PadCooperationProjectStatus projectStatus)
    {
        // The enum is sent as its integer value, so the numeric values of
        // PadCooperationProjectStatus are part of the wire format; renumbering the enum changes
        // what SmartShare receives.
        var parameters = new JsonObject
        {
            ["deviceId"] = idhash,
            ["projectStatus"] = (int)projectStatus
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.padshare.coop.dropToPad", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Stops PAD cooperation mode via `smartshare.padshare.coop.castExit`.</summary>
    public async Task<bool> StopPadCooperationAsync(string idhash)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = idhash
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.padshare.coop.castExit", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Reads the active PAD cooperation mode via `smartshare.padshare.coop.getCurMode`.</summary>
    public async Task<PadCooperationProjectStatus> GetPadCooperationModeAsync(string idhash)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = idhash
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.padshare.coop.getCurMode", json).ConfigureAwait(false);
        // Only the JSON parsing is inside the try. Exceptions from InvokeRawAsync above are not
        // caught here and propagate to the caller.
        try
        {
            using var document = JsonDocument.Parse(response);
            var root = document.RootElement;
            // The mode is read from a top-level "mode" first, then from "result.mode", and is 2
            // when neither is present. For example, {"result":{"mode":1}} yields 1, and {} yields
            // 2.
            var mode = root.TryGetProperty("mode", out var modeElement)
                ? ReadInt32(modeElement)
                : root.TryGetProperty("result", out var resultElement) &&
                  resultElement.TryGetProperty("mode", out var nestedModeElement)
                    ? ReadInt32(nestedModeElement)
                    : 2;
            // A value that is not defined in the enum, including the fallback 2, is replaced by
            // OneMonitor; a defined value is cast directly.
            return Enum.IsDefined(typeof(PadCooperationProjectStatus), mode)
                ? (PadCooperationProjectStatus)mode
                : PadCooperationProjectStatus.OneMonitor;
        }
        catch (JsonException)
        {
            // Malformed JSON also maps to OneMonitor, so a garbled reply reads as a mode instead
            // of raising an error.
            return PadCooperationProjectStatus.OneMonitor;
        }
    }

    /// <summary>Connects to an IDP-discovered device via `smartshare.netcollab.connect`.</summary>
    public async Task<bool> ConnectNetCollabAsync(string idhash, int phoneAutoConn = 0)
    {
        // The started event fires before the request is sent, so listeners see it even when the
        // call later returns false or throws.
        this.NetCollabConnectStarted?.Invoke(idhash);
        var parameters = new JsonObject
        {
            ["devId"] = idhash,
            ["phoneAutoConn"] = phoneAutoConn
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.netcollab.connect", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Connects an IDP/AIoT device with explicit `ConnectMode`.</summary>
    public async Task<bool> ConnectNetCollabWithModeAsync(string idhash, int phoneAutoConn, int mode = 2)
    {
        // This overload sends an explicit mode, defaulting to 2, under the same connectWithMode
        // method that the popup overload below uses.
        this.NetCollabConnectStarted?.Invoke(idhash);
        var parameters = new JsonObject
        {
            ["devId"] = idhash,
            ["phoneAutoConn"] = phoneAutoConn,
            ["mode"] = mode
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.netcollab.connectWithMode", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Connects/replaces an IDP/AIoT screen through the native NetCollab semantics.</summary>
    public async Task<bool> ConnectNetCollabWithModeAsync(
        string idhash,
        NetCollabPopupDeviceType deviceType,
        bool autoConnectNextTime)
    {
        this.NetCollabConnectStarted?.Invoke(idhash);
        // The id of any pending connect request for this device, which may be null, is read before
        // the call. It goes into the popup parameters and is later used to clear that same
        // request.
        var requestId = this.GetPendingNetCollabConnectRequestId(idhash);
        var parameters = SmartShareProtocol.CreateNetCollabPopupConnectParameters(
            idhash,
            deviceType,
            autoConnectNextTime,
            requestId);
        var json = parameters.ToJsonString();
        var result = ParseOkResult(
            await this.InvokeRawAsync("smartshare.netcollab.connectWithMode", json).ConfigureAwait(false));
        if (result)
        {
            // The request is cleared only when SmartShare accepts the call, and the clear result
            // is ignored. On failure the pending request stays stored so it can still be
            // dispatched or cancelled.
            _ = this.ClearPendingNetCollabConnectRequest(idhash, requestId);
        }
        return result;
    }

    /// <summary>Disconnects an IDP-discovered device via `smartshare.netcollab.disconnect`.</summary>
    public async Task<bool> DisconnectNetCollabAsync(string idhash)
    {
        // Disconnect sends only the device id, under the NetCollab key "devId".
        var parameters = new JsonObject
        {
            ["devId"] = idhash
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.netcollab.disconnect", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Cancel an in-flight NetCollab connection.</summary>
    public async Task<bool> CancelPendingNetCollabConnectAsync(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // The cancelled event fires before the request is sent. The cancellation goes out through
        // setLastNetCollabTime, with parameters built from the device and its pending request id;
        // SetLastNetCollabTimeAsync uses the same method with no parameters.
        this.NetCollabConnectCancelled?.Invoke(deviceId);
        var requestId = this.GetPendingNetCollabConnectRequestId(deviceId);
        var parameters = SmartShareProtocol.CreatePendingNetCollabResolutionParameters(deviceId, requestId);
        var result = ParseOkResult(
            await this.InvokeRawAsync("smartshare.netcollab.setLastNetCollabTime", parameters.ToJsonString())
                .ConfigureAwait(false));
        if (result)
        {
            // As on the connect path, the pending request is cleared only when SmartShare returns
            // an ok result.
            _ = this.ClearPendingNetCollabConnectRequest(deviceId, requestId);
        }

        return result;
    }

    /// <summary>Records NetCollab timestamp through `smartshare.netcollab.setLastNetCollabTime`.</summary>
    public async Task<bool> SetLastNetCollabTimeAsync(CancellationToken cancellationToken = default)
    {
        // Passing null for paramsJson sends the method with no parameter object.
        var response = await this.InvokeRawAsync("smartshare.netcollab.setLastNetCollabTime", paramsJson: null, cancellationToken).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Starts Miracast sharing via `smartshare.miracast.start`.</summary>
    /// <param name="idhash">Miracast target/group idhash.</param>
    /// <param name="mode">Miracast mode passed to SmartShare.</param>
    public async Task<bool> StartMiracastAsync(
        string idhash,
        int mode = 0,
        ulong? selectWindow = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idhash);
        // The device is remembered once the id passes validation but before the request is sent,
        // so it stays remembered even if the start call returns false or throws.
        this.RememberActiveMiracastDevice(idhash);
        var parameters = new JsonObject
        {
            ["idhash"] = idhash,
            ["mode"] = mode
        };
        // The `is > 0` pattern leaves the key out for both null and 0. For example, selectWindow 0
        // sends only idhash and mode, while 42 adds "selectWindow":42.
        if (selectWindow is > 0)
        {
            parameters["selectWindow"] = selectWindow.Value;
        }

        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.miracast.start", json, cancellationToken).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Switches the current Miracast mode via `smartshare.miracast.switchMode`.</summary>
    public async Task<bool> SwitchMiracastModeAsync(
        int mode,
        ulong? selectWindow = null,
        CancellationToken cancellationToken = default)
    {
        // Switching mode carries no device id; it applies to the current Miracast session.
        // selectWindow follows the same rule as in StartMiracastAsync.
        var parameters = new JsonObject
        {
            ["mode"] = mode
        };
        if (selectWindow is > 0)
        {
            parameters["selectWindow"] = selectWindow.Value;
        }

        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync(
            "smartshare.miracast.switchMode",
            json,
            cancellationToken).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Notifies the Miracast runtime about controller window visibility.</summary>
    public async Task<bool> NotifyMiracastWindowVisibilityAsync(
        bool visible,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // The semaphore keeps only one visibility notification in flight at a time. The wait is
        // placed before the try, so a cancelled wait throws without reaching Release.
        await this._miracastWindowVisibilityLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var parameters = new JsonObject
            {
                ["visible"] = visible,
                ["idhash"] = deviceId
            };
            var json = parameters.ToJsonString();
            var response = await this.InvokeRawAsync(
                "smartshare.miracast.windowVisibilityChange",
                json,
                cancellationToken).ConfigureAwait(false);
            return ParseOkResult(response);
        }
        finally
        {
            this._miracastWindowVisibilityLock.Release();
        }
    }

    /// <summary>Invokes `smartshare.system.openDisplaySettings`.</summary>
    public async Task<bool> OpenDisplaySettingsAsync(CancellationToken cancellationToken = default)
    {
        // This call sends an empty JSON object "{}" rather than null parameters.
        var response = await this.InvokeRawAsync(
            "smartshare.system.openDisplaySettings",
            "{}",
            cancellationToken).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Sends the Miracast verification code via `smartshare.miracast.inputVerifyCode`.</summary>
    public async Task<bool> InputMiracastVerifyCodeAsync(string verifyCode)
    {
        // A blank code throws before anything is sent to SmartShare.
        ArgumentException.ThrowIfNullOrWhiteSpace(verifyCode);
        var parameters = new JsonObject
        {
            ["verifyCode"] = verifyCode
        };
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.miracast.inputVerifyCode", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Notifies SmartShare that the local verification popup timed out.</summary>
    public async Task<bool> NotifyMiracastVerifyCodeTimeoutAsync()
    {
        // The timeout notice carries no parameters.
        var response = await this.InvokeRawAsync("smartshare.miracast.verifyCodeTimeout", null).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Invokes the Miracast wireless-driver update decision via `smartshare.miracast.updateDriver`.</summary>
    public async Task<bool> UpdateMiracastDriverAsync(string idhash, bool cancel)
    {
        // SmartShareProtocol builds the parameter shape, with the cancel flag carrying the user's
        // decision for the given idhash.
        var parameters = SmartShareProtocol.CreateMiracastUpdateDriverParameters(idhash, cancel);
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync("smartshare.miracast.updateDriver", json).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>Resolves Miracast's native LanviRa-processing prompt via `smartshare.miracast.resolveLanviRaProcessing`.</summary>
    public async Task<MiracastLanviRaProcessingResolveStatus> ResolveMiracastLanviRaProcessingAsync(
        ulong requestId,
        bool confirmed,
        CancellationToken cancellationToken = default)
    {
        var parameters = SmartShareProtocol.CreateMiracastLanviRaProcessingResolveParameters(requestId, confirmed);
        var json = parameters.ToJsonString();
        var response = await this.InvokeRawAsync(
            "smartshare.miracast.resolveLanviRaProcessing",
            json,
            cancellationToken).ConfigureAwait(false);
        // Unlike most calls here, the reply is parsed into a resolve status by SmartShareProtocol
        // rather than reduced to a bool.
        return SmartShareProtocol.ParseMiracastLanviRaProcessingResolveStatus(response);
    }

    /// <summary>Stops Miracast sharing via `smartshare.miracast.stop`.</summary>
    public async Task<bool> StopMiracastAsync()
    {
        // Stop takes no device id and sends no parameters.
        var response = await this.InvokeRawAsync("smartshare.miracast.stop", null).ConfigureAwait(false);
        return ParseOkResult(response);
    }

    /// <summary>
    /// Repair the SmartShare-owned Windows Firewall rules when discovery is unavailable.
    /// Returns false if the repair is refused or fails — caller can retry or ignore.
    /// </summary>
    public async Task<bool> RepairFirewallAsync()
    {
        // Firewall repair and both NFC share calls catch every exception, log it with a masked
        // message, and return false, so callers never see transport errors from them.
        try
        {
            var response = await this.InvokeRawAsync("smartshare.firewall.repair", null).ConfigureAwait(false);
            return ParseOkResult(response);
        }
        catch (Exception ex)
        {
            _log.Warn($"RepairFirewall failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            return false;
        }
    }

    /// <summary>
    /// Ask the phone to accept its "Touch to send" file queue via `smartshare.nfcShare.receiveTouchFiles`;
    /// `rejectTouchFiles` declines the queue. Failures are logged and reported as false.
    /// </summary>
    public async Task<bool> NfcShareReceiveTouchFilesAsync()
    {
        try
        {
            var response = await this.InvokeRawAsync("smartshare.nfcShare.receiveTouchFiles", null).ConfigureAwait(false);
            return ParseOkResult(response);
        }
        catch (Exception ex)
        {
            _log.Warn($"NfcShareReceiveTouchFiles failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            return false;
        }
    }

    /// <summary>
    /// The decline counterpart of NfcShareReceiveTouchFilesAsync, with the same
    /// log-and-return-false handling of every exception.
    /// </summary>
    public async Task<bool> NfcShareRejectTouchFilesAsync()
    {
        try
        {
            var response = await this.InvokeRawAsync("smartshare.nfcShare.rejectTouchFiles", null).ConfigureAwait(false);
            return ParseOkResult(response);
        }
        catch (Exception ex)
        {
            _log.Warn($"NfcShareRejectTouchFiles failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            return false;
        }
    }

    private void StorePendingNetCollabConnectRequest(PendingNetCollabConnectRequest request, string source)
    {
        // When the coordinator does not store the request, nothing is logged and no dispatch is
        // attempted.
        if (!_pendingNetCollabConnectCoordinator.Store(request))
        {
            return;
        }

        _log.Info(
            $"Pending NetCollab connect stored: source={source}, " +
            $"requestId={request.RequestId}, device={MaskId(request.DeviceId)}");

        // Each stored request immediately gets a dispatch attempt; if the device is not yet known,
        // the attempt is only deferred.
        this.TryDispatchPendingNetCollabConnect(source);
    }

    private void TryDispatchPendingNetCollabConnect(string source)
    {
        // The coordinator decides using a predicate that is true only when the device is already
        // in the known-device list.
        var decision = _pendingNetCollabConnectCoordinator.DecideDispatch(deviceId => this.GetKnownDevice(deviceId) is not null);

        var request = decision.Request;

        // A deferred request raises no events here. It needs a later
        // TryDispatchPendingNetCollabConnect call, made once the device appears.
        if (decision.WaitingForDevice && request is not null)
        {
            _log.Info(
                $"Pending NetCollab connect deferred until device snapshot: " +
                $"requestId={request.RequestId}, device={MaskId(request.DeviceId)}");
            return;
        }
        if (!decision.ShouldDispatch || request is null)
        {
            return;
        }

        // Listeners first see the Connecting state and only then the connect request.
        this.NetCollabStateChanged?.Invoke(new NetCollabStateChange(
            request.DeviceId,
            NetCollabRuntimeState.Connecting));
        this.NetCollabConnectRequested?.Invoke(request.DeviceId);
        _log.Info(
            $"Pending NetCollab connect dispatched: source={source}, " +
            $"requestId={request.RequestId}, device={MaskId(request.DeviceId)}");
    }

    private long? GetPendingNetCollabConnectRequestId(string deviceId)
    {
        return _pendingNetCollabConnectCoordinator.GetRequestId(deviceId);
    }

    private bool ClearPendingNetCollabConnectRequest(string? deviceId = null, long? requestId = null)
    {
        return _pendingNetCollabConnectCoordinator.Clear(deviceId, requestId);
    }

    private void ResetPendingNetCollabConnectRecovery()
    {
        _pendingNetCollabConnectCoordinator.Reset();
    }

    private List<SmartShareDevice> ReplaceKnownDevices(IEnumerable<SmartShareDevice> devices)
    {
        // The incoming sequence is copied into a list before the lock is taken. Its entries are
        // then replaced in place by their merged versions.
        var incomingDevices = devices.ToList();
        lock (_knownDevices)
        {
            // Current entries are indexed by id with ordinal comparison. When the list holds
            // duplicates, the last entry for an id is the merge source; for example, two "a"
            // entries resolve to the later one.
            var currentById = _knownDevices
                .GroupBy(device => device.IdHash, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);

            // Only the Miracast mode snapshot is carried over from a matching current entry.
            // Incoming devices that have no match are kept as they are.
            for (var index = 0; index < incomingDevices.Count; index++)
            {
                var incoming = incomingDevices[index];
                if (currentById.TryGetValue(incoming.IdHash, out var current))
                {
                    incomingDevices[index] = MergeMiracastModeSnapshot(current, incoming);
                }
            }

            // The whole list is replaced, so any current device that is missing from the incoming
            // set is dropped.
            _knownDevices.Clear();
            _knownDevices.AddRange(incomingDevices);
            // A copy is returned so callers can enumerate it without holding the lock.
            return [.. _knownDevices];
        }
    }

    private List<SmartShareDevice> MergeConnectionDeviceSnapshot(IReadOnlyCollection<SmartShareDevice> connectionDevices)
    {
        // Entries with a blank id are dropped before reconciling, so they never reach the
        // known-device list.
        var incomingConnectionDevices = connectionDevices
            .Where(device => !string.IsNullOrWhiteSpace(device.IdHash))
            .ToList();
        var incomingIds = incomingConnectionDevices.Select(device => device.IdHash);

        lock (_knownDevices)
        {
            // The reconciler picks which known ids to remove, given the incoming ids and the
            // IsConnectionDevice test. Those entries are removed before the upsert pass below.
            var idsToRemove = DeviceSnapshotReconciler.SelectIdsToRemove(
                _knownDevices,
                incomingIds,
                device => device.IdHash,
                IsConnectionDevice);

            _ = _knownDevices.RemoveAll(device => idsToRemove.Contains(device.IdHash));

            foreach (var incoming in incomingConnectionDevices)
            {
                // Matching uses ordinal string equality, consistent with the Ordinal comparers
                // elsewhere. If the incoming set repeats an id, the later entry merges into the
                // result of the earlier one.
                var existingIndex = _knownDevices.FindIndex(device => device.IdHash == incoming.IdHash);
                if (existingIndex >= 0)
                {
                    var existing = _knownDevices[existingIndex];
                    // An existing connection entry gets the full field merge; any other kind of
                    // entry only has its Miracast mode snapshot merged with the incoming record.
                    _knownDevices[existingIndex] = IsConnectionDevice(existing)
                        ? MergeConnectionDevice(existing, incoming)
                        : MergeMiracastModeSnapshot(existing, incoming);
                }
                else
                {
                    _knownDevices.Add(incoming);
                }
            }

            return [.. _knownDevices];
        }
    }

    private List<SmartShareDevice> UpsertConnectionDevice(SmartShareDevice device)
    {
        // A device with a blank id changes nothing; the caller still receives a copy of the
        // current list.
        if (string.IsNullOrWhiteSpace(device.IdHash))
        {
            lock (_knownDevices)
            {
                return [.. _knownDevices];
            }
        }

        lock (_knownDevices)
        {
            var existingIndex = _knownDevices.FindIndex(item => item.IdHash == device.IdHash);
            if (existingIndex >= 0)
            {
                var existing = _knownDevices[existingIndex];
                _knownDevices[existingIndex] = IsConnectionDevice(existing)
                    ? MergeConnectionDevice(existing, device)
                    : MergeMiracastModeSnapshot(existing, device);
            }
            else
            {
                _knownDevices.Add(device);
            }

            return [.. _knownDevices];
        }
    }

    private (bool Removed, List<SmartShareDevice> Devices) RemoveConnectionDevice(string idHash)
    {
        lock (_knownDevices)
        {
            // Only connection-kind entries with this id are removed; an entry with the same id
            // that is not a connection device stays in the list.
            var removed = _knownDevices.RemoveAll(device => device.IdHash == idHash && IsConnectionDevice(device)) > 0;
            return (removed, [.. _knownDevices]);
        }
    }

    private (bool Removed, List<SmartShareDevice> Devices) RemoveMiracastDevice(string idHash)
    {
        // The equivalent ids are resolved outside the lock. Only entries with DeviceType 4 whose
        // id is one of them are removed.
        var equivalentIds = new HashSet<string>(_miracastDeviceIdentityMap.GetEquivalentIds(idHash), StringComparer.Ordinal);
        lock (_knownDevices)
        {
            var removed = _knownDevices.RemoveAll(device =>
                device.DeviceType == 4 &&
                equivalentIds.Contains(device.IdHash)) > 0;
            return (removed, [.. _knownDevices]);
        }
    }

    private List<SmartShareDevice> RemoveAllConnectionDevices()
    {
        lock (_knownDevices)
        {
            // Every entry that IsConnectionDevice accepts is removed, and all other entries are
            // kept.
            _ = _knownDevices.RemoveAll(IsConnectionDevice);
            return [.. _knownDevices];
        }
    }

    private void PublishDeviceCenterList(IReadOnlyCollection<SmartShareDevice> devices)
    {
        // Each event receives its own copy of the list, so a handler that changes its list does
        // not affect the other event's handlers.
        DeviceListChanged?.Invoke(devices.ToList());
        DeviceCenterListChanged?.Invoke(devices.ToList());
    }

    /// <summary>
    /// A blank Source alone makes a device count as a connection device; for example, DeviceType 4
    /// with an empty Source still matches.
    /// </summary>
    private static bool IsConnectionDevice(SmartShareDevice device) =>
        device.DeviceType is 1 or 2 or 3 ||
        string.IsNullOrWhiteSpace(device.Source);

    private static SmartShareDevice MergeConnectionDevice(SmartShareDevice existing, SmartShareDevice incoming)
    {
        // Incoming values win, but empty strings fall back to the existing values through
        // FirstNotEmpty, and a zero DeviceType or LocalId counts as unset. Pinned is always kept
        // from the existing entry, so connection updates never change the pin state. SameAccount
        // and FoundByLyra are OR-ed, so once true they stay true. Features are replaced only when
        // the incoming record has explicit features.
        var merged = incoming with
        {
            Name = FirstNotEmpty(incoming.Name, existing.Name),
            ModelName = FirstNotEmpty(incoming.ModelName, existing.ModelName),
            ModelCode = FirstNotEmpty(incoming.ModelCode, existing.ModelCode),
            DeviceType = incoming.DeviceType != 0 ? incoming.DeviceType : existing.DeviceType,
            Source = FirstNotEmpty(incoming.Source, existing.Source),
            Pinned = existing.Pinned,
            SameAccount = incoming.SameAccount || existing.SameAccount,
            FoundByLyra = incoming.FoundByLyra || existing.FoundByLyra,
            Features = incoming.HasExplicitFeatures ? incoming.Features : existing.Features,
            HasExplicitFeatures = incoming.HasExplicitFeatures || existing.HasExplicitFeatures,
            LocalId = incoming.LocalId != 0 ? incoming.LocalId : existing.LocalId
        };
        // The Miracast mode snapshot is merged last, on top of the already merged record.
        return MergeMiracastModeSnapshot(existing, merged);
    }
}
