/*
 * Turns host notifications, each a dotted method name plus a JSON parameter object, into the
 * service's typed C# events. Each handler cuts its fixed prefix off the method name and switches
 * on the rest; names it does not know are dropped without a log. Parameters are read with defaults
 * rather than failing when a key is missing. The handlers share several pieces of state: the pad
 * and Miracast position caches; the active Miracast device ID, guarded by _miracastRuntimeSync;
 * the _knownDevices list, locked on itself; and an identity map that treats aliased Miracast IDs
 * as one device. Miracast callbacks with no device ID fall back to the active device, which is
 * remembered only from earlier connecting, verify, deviceConnected or switchModeResult callbacks.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using RenroRix.ControlCenter.Models;

namespace RenroRix.Services.SmartShare;

public sealed partial class SmartShareService : IDisposable
{
    /// <summary>
    /// The caller must pass a method that starts with "smartshare.padshare.event."; the range slice
    /// only skips that many characters without checking them, and a shorter string throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private void HandlePadShareEvent(string method, JsonElement parameters)
    {
        // For example, "smartshare.padshare.event.share.shareModeOn" leaves "share.shareModeOn"
        // for the switch below.
        var eventName = method["smartshare.padshare.event.".Length..];
        switch (eventName)
        {
            case "share.startShareMode":
                // ReadDeviceId yields an empty string when no ID key is present, so subscribers of
                // these pad events can receive "" as the device.
                PadShareStarting?.Invoke(ReadDeviceId(parameters));
                break;

            case "share.shareModeOn":
                PadShareStateChanged?.Invoke(ReadDeviceId(parameters), true);
                break;

            case "share.shareModeExit":
                PadShareStateChanged?.Invoke(ReadDeviceId(parameters), false);
                break;

            case "share.shareModeStatus":
            {
                var deviceId = ReadDeviceId(parameters);
                // A missing isEnable key counts as not available, the same as an explicit false.
                var isAvailable = parameters.TryGetProperty("isEnable", out var enableElement)
                                  && ReadBoolean(enableElement);
                PadShareAvailabilityChanged?.Invoke(deviceId, isAvailable);
                break;
            }

            case "share.exceptionToast":
                // When the exception key is absent, subscribers get 0 as the exception code.
                PadShareExceptionOccurred?.Invoke(
                    ReadDeviceId(parameters),
                    parameters.TryGetProperty("exception", out var exceptionElement)
                        ? ReadInt32(exceptionElement)
                        : 0);
                break;

            case "dragdrop.showProgressPage":
                PadDragDropShowProgress?.Invoke();
                break;

            case "dragdrop.closeProgressPage":
                PadDragDropCloseProgress?.Invoke();
                break;

            case "dragdrop.updateProgress":
                // A payload that TryParseProgress rejects only logs a warning, and progress
                // subscribers hear nothing.
                if (PadDragDropProtocol.TryParseProgress(parameters, out var progress))
                {
                    PadDragDropProgressChanged?.Invoke(progress);
                }
                else
                {
                    _log.Warn("padshare.dragdrop.updateProgress: invalid parameters");
                }
                break;

            case "dragdrop.result":
                PadDragDropResultReceived?.Invoke(PadDragDropProtocol.ParseResult(parameters));
                break;

            case "coop.startDrop":
            {
                var deviceId = ReadDeviceId(parameters);
                // Starting a new drop discards any extend position cached for this device, so a
                // position from an earlier session is not carried into the new one.
                _padExtendPositions.TryRemove(deviceId, out _);
                PadCooperationStateChanged?.Invoke(new PadCooperationStateChange(
                    deviceId,
                    PadCooperationRuntimeState.Connecting,
                    ParsePadCooperationProjectStatus(parameters),
                    true));
                break;
            }

            case "coop.cloneModeOn":
                PadCooperationStateChanged?.Invoke(new PadCooperationStateChange(
                    ReadDeviceId(parameters),
                    PadCooperationRuntimeState.CloneOpened,
                    PadCooperationProjectStatus.Clone,
                    true));
                break;

            case "coop.extendModeOn":
                PadCooperationStateChanged?.Invoke(new PadCooperationStateChange(
                    ReadDeviceId(parameters),
                    PadCooperationRuntimeState.ExtendOpened,
                    PadCooperationProjectStatus.Extend,
                    true));
                break;

            case "coop.dropModeChanged":
            {
                var status = ParsePadCooperationProjectStatus(parameters);
                // Clone and Extend map to their opened states; every other status, including the
                // OneMonitor fallback from an unknown value, is reported as Closed.
                var runtimeState = status switch
                {
                    PadCooperationProjectStatus.Clone => PadCooperationRuntimeState.CloneOpened,
                    PadCooperationProjectStatus.Extend => PadCooperationRuntimeState.ExtendOpened,
                    _ => PadCooperationRuntimeState.Closed
                };
                PadCooperationStateChanged?.Invoke(new PadCooperationStateChange(
                    ReadDeviceId(parameters),
                    runtimeState,
                    status,
                    true));
                break;
            }

            case "coop.castExit":
            {
                var deviceId = ReadDeviceId(parameters);
                // Leaving the cast also drops the cached extend position, in the same way as
                // coop.startDrop.
                _padExtendPositions.TryRemove(deviceId, out _);
                PadCooperationStateChanged?.Invoke(new PadCooperationStateChange(
                    deviceId,
                    PadCooperationRuntimeState.Closed,
                    PadCooperationProjectStatus.OneMonitor,
                    true));
                break;
            }

            // Unlike the other coop cases, which pass a constant true, this one passes the
            // isEnable flag as the fourth argument, and a missing key yields false.
            case "coop.dropFuncStatus":
                // Device-level availability. It must not be treated as an
                // active cooperation state by the UI or input manager.
                PadCooperationStateChanged?.Invoke(new PadCooperationStateChange(
                    ReadDeviceId(parameters),
                    PadCooperationRuntimeState.AvailabilityChanged,
                    PadCooperationProjectStatus.OneMonitor,
                    parameters.TryGetProperty("isEnable", out var funcEnableElement)
                        && ReadBoolean(funcEnableElement)));
                break;

            case "coop.exceptionToast":
                // A failure also carries the numeric exception code as the fifth argument, or 0
                // when the payload has none.
                PadCooperationStateChanged?.Invoke(new PadCooperationStateChange(
                    ReadDeviceId(parameters),
                    PadCooperationRuntimeState.Failed,
                    ParsePadCooperationProjectStatus(parameters),
                    true,
                    parameters.TryGetProperty("exception", out var coopExceptionElement)
                        ? ReadInt32(coopExceptionElement)
                        : 0));
                break;

            case "coop.monitorPositionChange":
            {
                var deviceId = ReadDeviceId(parameters);
                // A missing position passes -1 to ParsePadExtendPosition. The event is cached and
                // published only when the parsed position is not Unknown and the device ID is not
                // blank; anything else is dropped without a log.
                var position = SmartShareProtocol.ParsePadExtendPosition(
                    parameters.TryGetProperty("position", out var positionElement)
                        ? ReadInt32(positionElement)
                        : -1);
                if (!string.IsNullOrWhiteSpace(deviceId) &&
                    position != PadExtendPosition.Unknown)
                {
                    // The indexer overwrites any earlier position for this device, so only the
                    // latest one is kept.
                    _padExtendPositions[deviceId] = position;
                    PadCooperationStateChanged?.Invoke(new PadCooperationStateChange(
                        deviceId,
                        PadCooperationRuntimeState.PositionChanged,
                        PadCooperationProjectStatus.Extend,
                        true,
                        Position: position));
                    _log.Info($"padshare.coop.monitorPositionChange: {MaskId(deviceId)}, position={position}");
                }
                break;
            }
        }
    }

    /// <summary>
    /// Reads projectStatus and falls back to the value 2 when the key is missing. Any integer that
    /// is not a defined enum member becomes OneMonitor, so a received 99, for example, is reported
    /// as OneMonitor rather than cast blindly.
    /// </summary>
    private static PadCooperationProjectStatus ParsePadCooperationProjectStatus(JsonElement parameters)
    {
        var value = parameters.TryGetProperty("projectStatus", out var statusElement)
            ? ReadInt32(statusElement)
            : 2;
        return Enum.IsDefined(typeof(PadCooperationProjectStatus), value)
            ? (PadCooperationProjectStatus)value
            : PadCooperationProjectStatus.OneMonitor;
    }

    // ==================== smartshare.power ====================

    private void HandlePowerEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.power.event.".Length..];
        // powerSaveModeChanged is the only power event handled; any other name under this prefix
        // is ignored.
        if (eventName == "powerSaveModeChanged")
        {
            // A missing powerSaveMode key is reported as disabled.
            var enabled = parameters.TryGetProperty("powerSaveMode", out var el) && ReadBoolean(el);
            InterconnectPowerSavingChanged?.Invoke(enabled);
            _log.Info($"InterconnectPowerSavingChanged: {enabled}");
        }
    }

    // ==================== smartshare.handoff ====================

    private void HandleHandoffEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.handoff.event.".Length..];
        switch (eventName)
        {
            case "showProgressWindow":
                HandoffShowProgressWindow?.Invoke();
                _log.Info("handoff.showProgressWindow");
                break;

            case "hideProgressWindow":
                HandoffHideProgressWindow?.Invoke();
                _log.Info("handoff.hideProgressWindow");
                break;

            case "updateProgress":
            {
                // transferred and total each default to 0 when absent, so subscribers can get a
                // zero total and must handle it.
                var transferred = parameters.TryGetProperty("transferred", out var t) ? ReadDouble(t) : 0;
                var total = parameters.TryGetProperty("total", out var to) ? ReadDouble(to) : 0;
                HandoffUpdateProgress?.Invoke(transferred, total);
                _log.Info($"handoff.updateProgress: {transferred}/{total}");
                break;
            }

            case "preemtFailed":
            {
                // businessType and reason both default to 0, which subscribers cannot tell apart
                // from a real 0 sent by the host.
                var businessType = parameters.TryGetProperty("businessType", out var bt)
                    ? ReadInt32(bt) : 0;
                var reason = parameters.TryGetProperty("reason", out var r)
                    ? ReadInt32(r) : 0;
                HandoffPreemtFailed?.Invoke(businessType, reason);
                _log.Info($"handoff.preemtFailed: businessType={businessType}, reason={reason}");
                break;
            }

            case "showInstallYYBWindow":
            {
                var deviceName = ReadString(parameters, "deviceName");
                var appName = ReadString(parameters, "appName");
                var needInstallYYB = ReadBoolean(parameters, "needInstallYYB");
                HandoffShowInstallYybWindow?.Invoke(deviceName, appName, needInstallYYB);
                // The device name is masked in the log, while the app name is written as received.
                _log.Info($"handoff.showInstallYYBWindow: device={AppLog.MaskMessage(deviceName)}, " +
                          $"app={appName}, needInstallYyb={needInstallYYB}");
                break;
            }

            case "showInstallingWindow":
            {
                var appName = ReadString(parameters, "appName");
                var icon = ReadString(parameters, "icon");
                HandoffShowInstallingWindow?.Invoke(appName, icon);
                _log.Info($"handoff.showInstallingWindow: app={appName}");
                break;
            }

            case "updateInstallingProgress":
            {
                var transferred = parameters.TryGetProperty("transferred", out var t) ? ReadDouble(t) : 0;
                var total = parameters.TryGetProperty("total", out var to) ? ReadDouble(to) : 0;
                // The percent is read as sent, not computed from transferred and total, so it need
                // not agree with them.
                var percent = parameters.TryGetProperty("percent", out var p) ? ReadDouble(p) : 0;
                var status = ReadString(parameters, "status");
                HandoffUpdateInstallingProgress?.Invoke(transferred, total, percent, status);
                _log.Info($"handoff.updateInstallingProgress: transferred={transferred}, " +
                          $"total={total}, percent={percent}, status={status}");
                break;
            }

            case "closeInstallingWindow":
                HandoffCloseInstallingWindow?.Invoke();
                _log.Info("handoff.closeInstallingWindow");
                break;
        }
    }

    /// <summary>
    /// Most cases resolve the device through ResolveMiracastCallbackDeviceId, which falls back to
    /// the active device. Only connecting, verify, deviceConnected and switchModeResult record a
    /// device as active.
    /// </summary>
    private void HandleMiracastEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.miracast.event.".Length..];
        switch (eventName)
        {
            case "connecting":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                RememberActiveMiracastDevice(deviceId);
                MiracastRuntimeStateChanged?.Invoke(new MiracastStateChange(
                    deviceId,
                    MiracastRuntimeState.Connecting));
                break;
            }

            case "verify":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                RememberActiveMiracastDevice(deviceId);
                MiracastRuntimeStateChanged?.Invoke(new MiracastStateChange(
                    deviceId,
                    MiracastRuntimeState.Verifying));
                break;
            }

            case "verifyResult":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                // A missing result passes -1 to ParseMiracastVerifyResult; the log shows both the
                // parsed value and that raw number.
                var rawResult = parameters.TryGetProperty("result", out var resultElement)
                    ? ReadInt32(resultElement)
                    : -1;
                var result = SmartShareProtocol.ParseMiracastVerifyResult(rawResult);
                MiracastVerifyResultChanged?.Invoke(new MiracastVerifyResultChange(deviceId, result));
                _log.Info($"miracast.verifyResult: {MaskId(deviceId)}, result={result}({rawResult})");
                break;
            }

            case "deviceConnected":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                RememberActiveMiracastDevice(deviceId);
                // Both the boolean MiracastStateChanged and the richer runtime event are raised.
                // ModeConfirmed is true only when the connected mode could be parsed to something
                // other than Unknown.
                var mode = SmartShareProtocol.ParseMiracastConnectedMode(parameters);
                MiracastStateChanged?.Invoke(deviceId, true);
                MiracastRuntimeStateChanged?.Invoke(new MiracastStateChange(
                    deviceId,
                    MiracastRuntimeState.Connected,
                    Mode: mode,
                    ModeConfirmed: mode != MiracastProjectionMode.Unknown));
                break;
            }

            case "switchModeResult":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                RememberActiveMiracastDevice(deviceId);
                // Unlike deviceConnected, this case reads a single mode integer, defaulting to -1,
                // and still reports the Connected state with the new mode.
                var modeValue = parameters.TryGetProperty("mode", out var modeElement)
                    ? ReadInt32(modeElement)
                    : -1;
                var mode = SmartShareProtocol.ParseMiracastProjectionMode(modeValue);
                MiracastRuntimeStateChanged?.Invoke(new MiracastStateChange(
                    deviceId,
                    MiracastRuntimeState.Connected,
                    Mode: mode,
                    ModeConfirmed: mode != MiracastProjectionMode.Unknown));
                break;
            }

            case "firstPictureEvent":
            {
                // isSwitchMode is false when the key is missing. This callback neither records nor
                // clears the active device.
                var isSwitchMode = parameters.TryGetProperty("isSwitchMode", out var switchElement)
                                   && ReadBoolean(switchElement);
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                MiracastFirstPictureChanged?.Invoke(new MiracastFirstPictureChange(
                    deviceId,
                    isSwitchMode));
                _log.Info(
                    "miracast.firstPictureEvent: " +
                    $"device={MaskId(deviceId)}, " +
                    $"isSwitchMode={isSwitchMode}");
                break;
            }

            case "deviceDisconnected":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                // normally defaults to true when the key is absent; only an explicit false marks
                // the disconnect as abnormal.
                var normally = !parameters.TryGetProperty("normally", out var normallyElement)
                               || ReadBoolean(normallyElement);
                // The cache is cleared before either event is raised, so a subscriber that queries
                // the active device sees it already reset.
                ClearMiracastRuntimeCache(deviceId);
                MiracastStateChanged?.Invoke(deviceId, false);
                MiracastRuntimeStateChanged?.Invoke(new MiracastStateChange(
                    deviceId,
                    MiracastRuntimeState.Disconnected,
                    Normally: normally));
                break;
            }

            case "deviceChange":
            {
                // The new ID is taken from a nested device object when there is one, otherwise
                // from the top level. The old ID accepts either casing of the key.
                var newDeviceId = parameters.TryGetProperty("device", out var deviceElement)
                    ? ReadIdHash(deviceElement)
                    : ReadIdHash(parameters);
                var oldDeviceId = ReadFirstString(parameters, ["oldIdhash", "oldIdHash"]);
                if (string.IsNullOrWhiteSpace(oldDeviceId) ||
                    string.IsNullOrWhiteSpace(newDeviceId))
                {
                    _log.Warn("miracast.deviceChange ignored: missing old or new device ID");
                    break;
                }

                // The alias is registered before the position is moved and the active ID is
                // compared, so the equivalence checks after this point already know about the
                // pair.
                _miracastDeviceIdentityMap.RegisterAlias(oldDeviceId, newDeviceId);
                // Moves a cached monitor position from the old key to the new key; when nothing is
                // cached under the old key, nothing is stored.
                if (_miracastMonitorPositions.TryRemove(oldDeviceId, out var cachedPosition))
                {
                    _miracastMonitorPositions[newDeviceId] = cachedPosition;
                }

                // The active ID is also read and written by the internal Remember, Forget and Get
                // methods, so the compare and replace happen under the same lock.
                lock (_miracastRuntimeSync)
                {
                    if (_miracastDeviceIdentityMap.AreEquivalent(_activeMiracastDeviceId, oldDeviceId))
                    {
                        _activeMiracastDeviceId = newDeviceId;
                    }
                }

                MiracastDeviceIdentityChanged?.Invoke(new MiracastDeviceIdentityChange(
                    oldDeviceId,
                    newDeviceId));
                _log.Info($"miracast.deviceChange: old={MaskId(oldDeviceId)}, " +
                          $"new={MaskId(newDeviceId)}");
                break;
            }

            case "failed":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                var rawReason = parameters.TryGetProperty("reason", out var reasonElement)
                    ? ReadInt32(reasonElement)
                    : -1;
                var reason = SmartShareProtocol.ParseMiracastFailureReason(rawReason);
                // Unlike canceled and deviceDisconnected, a failure does not clear the runtime
                // cache or the active device.
                MiracastStateChanged?.Invoke(deviceId, false);
                MiracastRuntimeStateChanged?.Invoke(new MiracastStateChange(
                    deviceId,
                    MiracastRuntimeState.Failed,
                    reason));

                // Only the NoDevice reason also removes the device from the known list, and the
                // list is republished only when that removal changed something.
                if (reason == MiracastFailureReason.NoDevice)
                {
                    var (changed, snapshot) = RemoveMiracastDevice(deviceId);
                    if (changed)
                    {
                        PublishDeviceCenterList(snapshot);
                    }
                }

                _log.Info($"miracast.failed: {MaskId(deviceId)}, reason={reason}({rawReason})");
                break;
            }

            case "canceled":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                // canceled clears the position cache and the active device, while rejected below
                // leaves both untouched.
                ClearMiracastRuntimeCache(deviceId);
                MiracastStateChanged?.Invoke(deviceId, false);
                MiracastRuntimeStateChanged?.Invoke(new MiracastStateChange(
                    deviceId,
                    MiracastRuntimeState.Canceled));
                break;
            }

            case "rejected":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                MiracastStateChanged?.Invoke(deviceId, false);
                MiracastRuntimeStateChanged?.Invoke(new MiracastStateChange(
                    deviceId,
                    MiracastRuntimeState.Rejected));
                break;
            }

            case "lanviRaProcessing":
            {
                var request = SmartShareProtocol.ParseMiracastLanviRaProcessingRequest(parameters);
                // A payload that the parser cannot turn into a request is logged and skipped, so
                // subscribers never get a null request.
                if (request is null)
                {
                    _log.Warn("miracast.lanviRaProcessing ignored: invalid callback payload");
                    break;
                }

                MiracastLanviRaProcessingRequested?.Invoke(request);
                _log.Info($"miracast.lanviRaProcessing: requestId={request.RequestId}, " +
                          $"operationCallback={request.OperationCallback}, " +
                          $"expiresInMs={request.ExpiresInMs}");
                break;
            }

            case "lanviRaProcessingResolved":
            {
                var resolution = SmartShareProtocol.ParseMiracastLanviRaProcessingResolution(parameters);
                if (resolution is null)
                {
                    _log.Warn("miracast.lanviRaProcessingResolved ignored: invalid callback payload");
                    break;
                }

                MiracastLanviRaProcessingResolved?.Invoke(resolution);
                _log.Info($"miracast.lanviRaProcessingResolved: requestId={resolution.RequestId}, " +
                          $"confirmed={resolution.Confirmed}, reason={resolution.Reason}");
                break;
            }

            case "monitorPositionChange":
            {
                // The position is checked first; a missing value passes -1, and an Unknown result
                // stops the case before any device lookup.
                var position = SmartShareProtocol.ParseMiracastMonitorPosition(
                    parameters.TryGetProperty("position", out var positionElement)
                        ? ReadInt32(positionElement)
                        : -1);
                if (position == MiracastMonitorPosition.Unknown)
                {
                    _log.Warn("miracast.monitorPositionChange ignored: invalid position");
                    break;
                }

                // This reads only top-level ID keys through ReadIdHash, ignoring any nested device
                // object, and falls back to the active device.
                var deviceId = ReadIdHash(parameters);
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    deviceId = GetActiveMiracastDeviceId();
                }
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    _log.Warn(
                        $"miracast.monitorPositionChange ignored: no active device, position={position}");
                    break;
                }

                // The cache is keyed by whichever ID was resolved here, and a newer position
                // replaces an older one.
                _miracastMonitorPositions[deviceId] = position;
                MiracastMonitorPositionChanged?.Invoke(new MiracastMonitorPositionChange(
                    deviceId,
                    position));
                _log.Info($"miracast.monitorPositionChange: {MaskId(deviceId)}, position={position}");
                break;
            }

            case "hideSelectWindow":
            {
                var deviceId = ResolveMiracastCallbackDeviceId(parameters);
                MiracastSelectWindowHideRequested?.Invoke(deviceId);
                _log.Info($"miracast.hideSelectWindow: {MaskId(deviceId)}");
                break;
            }

        }
    }

    /// <summary>
    /// A blank ID returns early, so a callback without an ID cannot erase the device already
    /// recorded as active.
    /// </summary>
    internal void RememberActiveMiracastDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        lock (_miracastRuntimeSync)
        {
            _activeMiracastDeviceId = deviceId;
        }
    }

    /// <summary>
    /// Removes every cached monitor position whose key the identity map treats as equivalent to
    /// deviceId, which covers aliases registered by deviceChange. The loop walks a ToArray copy of
    /// the keys so entries can be removed while iterating. With a blank deviceId, no positions are
    /// removed but the active device is cleared anyway.
    /// </summary>
    private void ClearMiracastRuntimeCache(string deviceId)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            foreach (var cachedDeviceId in _miracastMonitorPositions.Keys.ToArray())
            {
                if (_miracastDeviceIdentityMap.AreEquivalent(cachedDeviceId, deviceId))
                {
                    _miracastMonitorPositions.TryRemove(cachedDeviceId, out _);
                }
            }
        }

        lock (_miracastRuntimeSync)
        {
            // Clears the active device when deviceId is blank or equivalent to it; for example, if
            // old ID A was aliased to B and B is active, clearing A also clears B.
            if (string.IsNullOrWhiteSpace(deviceId) ||
                _miracastDeviceIdentityMap.AreEquivalent(_activeMiracastDeviceId, deviceId))
            {
                _activeMiracastDeviceId = string.Empty;
            }
        }
    }

    /// <summary>
    /// The lock pairs with the writers, so callers read the field only while no writer holds it.
    /// </summary>
    internal string GetActiveMiracastDeviceId()
    {
        lock (_miracastRuntimeSync)
        {
            return _activeMiracastDeviceId;
        }
    }

    /// <summary>
    /// Looks for an ID in three places in order: the top-level ID keys through ReadIdHash, then a
    /// nested device object, then the active device. The result can still be empty when none of
    /// these has a value.
    /// </summary>
    private string ResolveMiracastCallbackDeviceId(JsonElement parameters)
    {
        var callbackId = ReadIdHash(parameters);
        if (string.IsNullOrWhiteSpace(callbackId) &&
            parameters.TryGetProperty("device", out var deviceElement))
        {
            callbackId = ReadIdHash(deviceElement);
        }

        if (!string.IsNullOrWhiteSpace(callbackId))
        {
            return callbackId;
        }

        return GetActiveMiracastDeviceId();
    }

    /// <summary>
    /// Does the same active-device reset as ClearMiracastRuntimeCache but leaves cached monitor
    /// positions in place; a blank deviceId clears the active device unconditionally.
    /// </summary>
    internal void ForgetActiveMiracastDevice(string deviceId)
    {
        lock (_miracastRuntimeSync)
        {
            if (string.IsNullOrWhiteSpace(deviceId) ||
                _miracastDeviceIdentityMap.AreEquivalent(
                    _activeMiracastDeviceId,
                    deviceId))
            {
                _activeMiracastDeviceId = string.Empty;
            }
        }
    }

    /// <summary>
    /// 从事件参数中提取设备 ID，按优先级：deviceId > devId > idhash > idHash。
    /// </summary>
    private static string ReadDeviceId(JsonElement parameters)
    {
        // JsonElement.TryGetProperty throws InvalidOperationException on anything that is not an
        // object, so arrays, strings and undefined elements return empty here instead.
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        // The first key present wins even if its value is empty; later keys are not consulted as a
        // fallback.
        if (parameters.TryGetProperty("deviceId", out var deviceIdElement))
        {
            return ReadString(deviceIdElement);
        }
        if (parameters.TryGetProperty("devId", out var devIdElement))
        {
            return ReadString(devIdElement);
        }
        if (parameters.TryGetProperty("idhash", out var idHashElement))
        {
            return ReadString(idHashElement);
        }
        if (parameters.TryGetProperty("idHash", out var idHashCamelElement))
        {
            return ReadString(idHashCamelElement);
        }

        return string.Empty;
    }

    /// <summary>
    /// Reverses ReadDeviceId's priority by trying the two idhash spellings before deviceId and
    /// devId. For example, {"deviceId":"a","idhash":"b"} gives "b" here but "a" from ReadDeviceId.
    /// </summary>
    private static string ReadIdHash(JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        if (parameters.TryGetProperty("idhash", out var idhashElement))
        {
            return ReadString(idhashElement);
        }
        if (parameters.TryGetProperty("idHash", out var idHashElement))
        {
            return ReadString(idHashElement);
        }

        return ReadDeviceId(parameters);
    }

    // ==================== smartshare.connection ====================

    private void HandleConnectionEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.connection.event.".Length..];
        switch (eventName)
        {
            case "deviceListGetResult":
            {
                if (!parameters.TryGetProperty("devices", out var devicesElement))
                {
                    break;
                }

                // DeviceListChanged gets only the connection list, while the merged snapshot is
                // used here just for the count in the log.
                var devices = ParseDeviceList(devicesElement);
                var mergedDevices = MergeConnectionDeviceSnapshot(devices);

                DeviceListChanged?.Invoke(devices);
                // After each device list update, a pending network collaboration connect gets
                // another chance to be sent, tagged with the event that prompted it.
                TryDispatchPendingNetCollabConnect("connection-device-list");
                _log.Info($"deviceListGetResult: connection_count={devices.Count}, known_count={mergedDevices.Count}");
                break;
            }

            case "deviceAdded":
            {
                if (!parameters.TryGetProperty("device", out var deviceElement))
                {
                    break;
                }

                var device = ParseDevice(deviceElement);
                // The device is upserted into the known list, and the merged result is published
                // to the device center.
                var mergedDevices = UpsertConnectionDevice(device);

                PublishDeviceCenterList(mergedDevices);
                TryDispatchPendingNetCollabConnect("connection-device-added");
                _log.Info($"deviceAdded: {device.Name} ({MaskId(device.IdHash)})");
                break;
            }

            case "deviceRemoved":
            case "deviceDisconnected":
            {
                // Only the lowercase idhash key is read here, unlike ReadIdHash; a missing or
                // empty value ends the case without a log.
                var deviceId = parameters.TryGetProperty("idhash", out var hashElement)
                    ? ReadString(hashElement)
                    : null;
                if (string.IsNullOrEmpty(deviceId))
                {
                    break;
                }

                // DeviceDisconnected and the republish happen only when an entry was actually
                // removed, but the log line is written either way.
                var (removed, mergedDevices) = RemoveConnectionDevice(deviceId);
                if (removed)
                {
                    DeviceDisconnected?.Invoke(deviceId);
                    PublishDeviceCenterList(mergedDevices);
                }

                _log.Info($"{eventName}: {MaskId(deviceId)}");
                break;
            }

            case "allDeviceCleared":
            {
                // Connection subscribers get an empty list, while the device center gets whatever
                // RemoveAllConnectionDevices leaves.
                var mergedDevices = RemoveAllConnectionDevices();
                DeviceListChanged?.Invoke([]);
                PublishDeviceCenterList(mergedDevices);
                _log.Info("allDeviceCleared");
                break;
            }

            case "deviceDisplayedFeatureUpdate":
                HandleDeviceDisplayedFeatureUpdate(parameters);
                break;

            case "deviceNameUpdate":
            {
                var updatedIdhash = parameters.TryGetProperty("idhash", out var hashEl)
                    ? ReadString(hashEl) : null;
                var updatedName = parameters.TryGetProperty("deviceName", out var nameEl)
                    ? ReadString(nameEl) : null;
                // A rename needs both a non-empty idhash and a non-empty name; otherwise the event
                // is ignored without a log.
                if (!string.IsNullOrEmpty(updatedIdhash) && !string.IsNullOrEmpty(updatedName))
                {
                    List<SmartShareDevice>? mergedDevices = null;
                    lock (_knownDevices)
                    {
                        // Only the first entry with a matching IdHash is renamed; the record is
                        // replaced through a with-copy at the same index.
                        var known = _knownDevices.FirstOrDefault(d => d.IdHash == updatedIdhash);
                        if (known is not null)
                        {
                            var index = _knownDevices.IndexOf(known);
                            _knownDevices[index] = known with { Name = updatedName };
                            // The copy is taken inside the lock, so the publish and rename events
                            // below run outside it on a snapshot rather than on the shared list.
                            mergedDevices = [.._knownDevices];
                        }
                    }

                    // Events are raised only when a known device was renamed, but the log line
                    // below is written whenever both values are present.
                    if (mergedDevices is not null)
                    {
                        PublishDeviceCenterList(mergedDevices);
                        NetCollabDeviceNameChanged?.Invoke(updatedIdhash, updatedName);
                    }

                    _log.Info($"deviceNameUpdate: {MaskId(updatedIdhash)} → {updatedName}");
                }
                break;
            }
        }
    }

    // ==================== smartshare.deviceCenter ====================

    private void HandleDeviceCenterEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.deviceCenter.event.".Length..];
        // A devicesChanged event replaces _knownDevices completely with the center's list. Each
        // incoming entry may first inherit earlier features and Miracast mode from the entry it
        // replaces, and devices missing from the new list are dropped.
        if (eventName == "devicesChanged" && parameters.TryGetProperty("devices", out var devicesElement))
        {
            var centerDevices = ParseDeviceList(devicesElement);
            List<SmartShareDevice> mergedDevices;
            lock (_knownDevices)
            {
                // Built only from entries with non-None features; when an IdHash repeats, the last
                // entry's features win.
                var knownFeatures = _knownDevices
                    .Where(d => d.Features != DeviceFeatureType.None)
                    .GroupBy(d => d.IdHash, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.Last().Features, StringComparer.Ordinal);
                var knownDevices = _knownDevices
                    .GroupBy(d => d.IdHash, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
                for (var index = 0; index < centerDevices.Count; index++)
                {
                    var device = centerDevices[index];
                    // Example: known device A has features X, and the incoming A has None with
                    // HasExplicitFeatures false, so it keeps X. If HasExplicitFeatures were true,
                    // None would stand.
                    if (!device.HasExplicitFeatures &&
                        device.Features == DeviceFeatureType.None &&
                        knownFeatures.TryGetValue(device.IdHash, out var previousFeatures))
                    {
                        device = device with { Features = previousFeatures };
                    }
                    if (knownDevices.TryGetValue(device.IdHash, out var knownDevice))
                    {
                        // Any incoming device that matches a known IdHash goes through
                        // MergeMiracastModeSnapshot, whether or not its features were filled in
                        // above.
                        device = MergeMiracastModeSnapshot(knownDevice, device);
                    }
                    centerDevices[index] = device;
                }
                _knownDevices.Clear();
                _knownDevices.AddRange(centerDevices);
            }

            // The list to publish is a copy of centerDevices, taken after the lock is released.
            mergedDevices = [.. centerDevices];

            PublishDeviceCenterList(mergedDevices);
            TryDispatchPendingNetCollabConnect("device-center-changed");
            _log.Info($"deviceCenter.devicesChanged: {mergedDevices.Count} devices");
        }
    }

    private void HandleHwRadioEvent(string method, JsonElement parameters)
    {
        var eventName = method["smartshare.hwRadio.event.".Length..];
        switch (eventName)
        {
            case "stateChange":
            {
                // A missing type becomes -1, and a missing state counts as off.
                var type = parameters.TryGetProperty("type", out var typeElement)
                    ? ReadInt32(typeElement)
                    : -1;
                var state = parameters.TryGetProperty("state", out var stateElement)
                            && ReadBoolean(stateElement);

                // Type 0 is reported as Bluetooth and type 1 as Wi-Fi; any other type, including
                // the -1 default, raises nothing and is not logged.
                switch (type)
                {
                    case 0:
                        BluetoothStateChanged?.Invoke(state);
                        _log.Info($"BluetoothStateChanged: {state}");
                        break;
                    case 1:
                        WiFiStateChanged?.Invoke(state);
                        _log.Info($"WiFiStateChanged: {state}");
                        break;
                }
                break;
            }
            case "repairFailed":
            {
                var type = parameters.TryGetProperty("type", out var typeElement)
                    ? ReadInt32(typeElement)
                    : -1;
                // Types that are not defined HwRadioType members are passed as null, while the log
                // still shows the raw integer.
                HwRadioRepairFailed?.Invoke(
                    Enum.IsDefined(typeof(HwRadioType), type)
                        ? (HwRadioType)type
                        : null);
                _log.Warn($"HwRadio repairFailed: type={type}");
                break;
            }
        }
    }
}
