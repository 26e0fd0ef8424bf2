/*
 * Covers what happens when the tracked host process exits, how host lifecycle state is published,
 * and the JSON-RPC queries the service makes to the host for feature settings and LanviRa tasks
 * and devices. When the process exits, the exit handler first checks that this process is still
 * the tracked `_hostProcess`. It then moves to a pool thread, takes `_connectLock` and checks
 * again before it clears the process. After that it tears down the session through
 * `ResetHostSession`, publishes `Stopped` through `SetHostState`, and may wake the global
 * reconcile worker. `_hostState` and `_actualGlobalEnabled` are written here under
 * `_hostLifecycleSync`, and each change is published as a snapshot outside that lock. Each query
 * follows the same steps: send through `InvokeViaPool`, throw on a JSON-RPC error, unwrap the
 * result, then parse it field by field, skipping or defaulting anything missing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RenroRix.ControlCenter.Models;

namespace RenroRix.Services.SmartShare;

public sealed partial class SmartShareService : IDisposable
{
    /// <summary>
    /// Runs on whichever thread raises `Process.Exited`; this cheap first check avoids queuing
    /// recovery work for a process that has already been replaced or cleared.
    /// </summary>
    private void OnTrackedHostProcessExited(object? sender, EventArgs e)
    {
        if (sender is not Process process) return;

        lock (_hostLifecycleSync)
        {
            // The exited process is no longer the tracked one, for example one from an earlier
            // session, so its exit must not tear down the current session.
            if (!ReferenceEquals(_hostProcess, process))
            {
                return;
            }
        }

        // Recovery runs off the event thread and first waits on `_connectLock`, so it cannot
        // interleave with another sequence that holds the same lock; the task is not awaited, so
        // failures surface only through the log below.
        _ = Task.Run(async () =>
        {
            await _connectLock.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (_hostLifecycleSync)
                {
                    // Checked again after the wait, because the service may have been disposed or
                    // the host replaced meanwhile; clearing `_hostProcess` and unsubscribing
                    // inside the same lock means a given process is recovered at most once.
                    if (disposed || !ReferenceEquals(_hostProcess, process))
                    {
                        return;
                    }

                    _hostProcess = null;
                    process.Exited -= OnTrackedHostProcessExited;
                }

                int? exitCode = null;
                // `ExitCode` throws `InvalidOperationException` when it cannot be read; the code
                // then stays null and is logged as "unknown".
                try { exitCode = process.ExitCode; } catch (InvalidOperationException) { }
                // This flag only changes what is logged; whether a restart is scheduled below does
                // not depend on it.
                bool recorderStopTimedOut = exitCode == RecorderStopTimeoutExitCode;
                _log.Warn($"Tracked Host process exited: pid={process.Id}, " +
                    $"exit_code={exitCode?.ToString() ?? "unknown"}, " +
                    $"recorder_stop_timeout={recorderStopTimedOut}");
                // Disposed only after `Id` and `ExitCode` have been read for the log line above.
                process.Dispose();
                // The session is reset before the state becomes `Stopped`, so listeners receive
                // the device close events and `ConnectionStateChanged(false)` before the state
                // snapshot.
                ResetHostSession();
                ClearConnectionFailure();
                long restartIntentId;
                // The intent id is read under the lifecycle lock, and the 64-bit operation id
                // through `Interlocked.Read`, so neither value is read torn.
                lock (_hostLifecycleSync) restartIntentId = _globalIntentId;
                SetHostState(SmartShareHostState.Stopped, false,
                    intentId: restartIntentId, operationId: Interlocked.Read(ref _globalOperationId));

                // A restart is requested only while the lifecycle token is not cancelled and
                // `privacyAllowed` is set; otherwise the host simply stays `Stopped`.
                if (!_hostLifecycleCts.IsCancellationRequested && privacyAllowed)
                {
                    if (recorderStopTimedOut)
                    {
                        _log.Warn("LansaRaHost exited after recorder stop timeout; " +
                            "scheduling the existing global lifecycle reconcile restart");
                    }
                    // Starts the global reconcile worker, then releases its signal so it runs a
                    // reconcile pass against the current intent.
                    StartGlobalReconcileWorker();
                    _globalReconcileSignal.Release();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Host exit recovery failed");
            }
            finally
            {
                // Released in `finally`, so a failed recovery cannot leave `_connectLock` held and
                // block later connects.
                _connectLock.Release();
            }
        });
    }

    private SmartShareHostState GetHostState()
    {
        lock (_hostLifecycleSync)
        {
            return _hostState;
        }
    }

    /// <summary>
    /// The caller must already hold `_hostLifecycleSync`. Being `Running` is not enough: a null or
    /// false `_actualGlobalEnabled` also counts as not running.
    /// </summary>
    private bool IsHostRunningLocked()
    {
        return _hostState == SmartShareHostState.Running
            && (_actualGlobalEnabled ?? false);
    }

    /// <summary>
    /// State is written and the snapshot is built inside one lock, so the snapshot matches the
    /// state just set; publishing happens after the lock is released, so subscriber code never runs
    /// while holding it. Success is false only for `Faulted`; for example, `SetHostState(Stopped,
    /// false)` publishes success true with `actualEnabled` false.
    /// </summary>
    private void SetHostState(
        SmartShareHostState state,
        bool? actualEnabled,
        string? errorCode = null,
        string? message = null,
        long? intentId = null,
        long? operationId = null)
    {
        SmartShareHostStateSnapshot snapshot;
        lock (_hostLifecycleSync)
        {
            _hostState = state;
            _actualGlobalEnabled = actualEnabled;
            snapshot = CreateHostStateSnapshotLocked(
                state != SmartShareHostState.Faulted,
                errorCode,
                message,
                intentId,
                operationId);
        }

        PublishHostState(snapshot);
    }

    /// <summary>
    /// Must be called with `_hostLifecycleSync` held. The second constructor argument is always
    /// true here, and a null `intentId` or `operationId` falls back to the current global ids.
    /// </summary>
    private SmartShareHostStateSnapshot CreateHostStateSnapshotLocked(
        bool success,
        string? errorCode,
        string? message,
        long? intentId = null,
        long? operationId = null)
    {
        return new SmartShareHostStateSnapshot(
            _hostState,
            true,
            _actualGlobalEnabled,
            intentId ?? _globalIntentId,
            operationId ?? _globalOperationId,
            success,
            errorCode,
            message);
    }

    /// <summary>
    /// An exception from a subscriber is logged with its message masked and is not rethrown, so a
    /// faulty listener cannot undo or abort the state change.
    /// </summary>
    private void PublishHostState(SmartShareHostStateSnapshot snapshot)
    {
        try
        {
            HostStateChanged?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            _log.Warn($"HostStateChanged callback failed: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    /// <summary>
    /// Clears all per-session device, transfer and Miracast tracking, then emits reset events so
    /// listeners close what the dead host can no longer close. Finally it tells each connection
    /// listener that the connection is down.
    /// </summary>
    private void ResetHostSession()
    {
        // The service is marked disconnected and the callback bridge is stopped before any
        // collection is cleared.
        connected = false;
        StopCallbackBridge();
        List<SmartShareDevice> disconnectedDevices;
        // `_callbackSync` is held for the whole reset, with `_knownDevices` and the other
        // collection locks nested inside it.
        lock (_callbackSync)
        {
            lock (_knownDevices)
            {
                // The device list is copied before it is cleared, so events can still be emitted
                // for every device that was known.
                disconnectedDevices = [.. _knownDevices];
                _knownDevices.Clear();
                _pendingDeviceFeatures.Clear();
            }
            _padExtendPositions.Clear();
            _miracastMonitorPositions.Clear();
            lock (_knownLanviRaDevices) _knownLanviRaDevices.Clear();
            foreach (SmartShareDevice device in disconnectedDevices)
            {
                var idHash = new JsonObject { ["deviceId"] = device.IdHash };
                // The events sent depend on `DeviceType`: types 1 and 3 get a netcollab status of
                // 1; type 1 also gets screen sharing closed; type 2 gets both padshare exits; type
                // 5 is addressed by `LocalId`; type 4 is handled below.
                if (device.DeviceType == 1 || device.DeviceType == 3)
                    EmitHostResetEvent("smartshare.netcollab.event.status", new JsonObject { ["devId"] = device.IdHash, ["status"] = 1 });
                if (device.DeviceType == 1)
                    EmitHostResetEvent("smartshare.desktop.event.deviceScreenShareOpened", new JsonObject { ["deviceId"] = device.IdHash, ["state"] = 0 });
                if (device.DeviceType == 2)
                {
                    EmitHostResetEvent("smartshare.padshare.event.share.shareModeExit", idHash);
                    EmitHostResetEvent("smartshare.padshare.event.coop.castExit", idHash);
                }
                if (device.DeviceType == 5)
                    EmitHostResetEvent("smartshare.earphone.event.connectState", new JsonObject { ["localId"] = device.LocalId, ["state"] = 0 });
            }
            // Merges type-4 device hashes with the active Miracast id, drops blank ids and removes
            // duplicates case-insensitively; for example, devices "A" and "a" with active id "A"
            // produce a single disconnect event for "A".
            var miracastDisconnectDeviceIds = disconnectedDevices
                .Where(device => device.DeviceType == 4)
                .Select(device => device.IdHash)
                .Append(GetActiveMiracastDeviceId())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            foreach (var deviceId in miracastDisconnectDeviceIds)
            {
                EmitHostResetEvent("smartshare.miracast.event.deviceDisconnected", new JsonObject
                {
                    ["idhash"] = deviceId,
                    ["normally"] = false
                });
            }
            // The active Miracast id is cleared only after it has been read for the merge above.
            lock (_miracastRuntimeSync) _activeMiracastDeviceId = string.Empty;
            _miracastDeviceIdentityMap.Clear();
            KeyValuePair<LanviRaTaskKey, LanviRaTaskType>[] transfers;
            // Transfers are copied and cleared under their lock, then reported outside it.
            lock (_lanviRaTaskTypes)
            { transfers = _lanviRaTaskTypes.ToArray(); _lanviRaTaskTypes.Clear(); }
            // Each in-flight transfer is reported as failed with error 0, and its `receive` flag
            // comes from the stored task type.
            foreach (var transfer in transfers)
                EmitHostResetEvent("smartshare.lanvira.event.taskFailed", new JsonObject {
                    ["deviceId"] = transfer.Key.DeviceId,
                    ["taskId"] = transfer.Key.TaskId,
                    ["receive"] = transfer.Value == LanviRaTaskType.Receive,
                    ["error"] = 0
                });
            // These session-wide close events carry no parameters.
            foreach (string method in new[] {"smartshare.netcollab.event.terminateConnect",
                "smartshare.padshare.event.mouseTrigger.triggerWindowClose",
                "smartshare.padshare.event.dragdrop.closeProgressPage",
                "smartshare.cameraCooperation.event.closeCombinedPrompt",
                "smartshare.cameraCooperation.event.clearDistributedCamera",
                "smartshare.cameraCooperation.event.closeExceptionPrompt",
                "smartshare.lanvira.event.hideAllTips",
                "smartshare.connection.event.allDeviceCleared"})
                EmitHostResetEvent(method, null);
            EmitHostResetEvent("smartshare.cameraCooperation.event.showCameraBall",
                new JsonObject { ["open"] = false });
            EmitHostResetEvent("smartshare.lanvira.event.changeTaskReceivingStatus",
                new JsonObject { ["receiving"] = false });
            EmitHostResetEvent("smartshare.deviceCenter.event.devicesChanged",
                new JsonObject { ["devices"] = new JsonArray() });
            // Listeners receive an empty list to match the cleared `_knownLanviRaDevices`.
            LanviRaDeviceListChanged?.Invoke([]);
            _log.Info($"Host session reset: devices={disconnectedDevices.Count}, transfers={transfers.Length}");
        }
        // The delegate is copied once and each handler is invoked separately, so one throwing
        // handler does not stop the rest from hearing `false`.
        Action<bool>? connectionStateChanged = ConnectionStateChanged;
        if (connectionStateChanged != null)
        {
            foreach (Action<bool> handler in connectionStateChanged.GetInvocationList())
            {
                try
                {
                    handler(false);
                }
                catch (Exception ex)
                {
                    _log.Warn($"Host disconnect callback failed: {AppLog.MaskMessage(ex.Message)}");
                }
            }
        }
    }


    #region 静态属性
    public static SmartShareService Instance => LazyInstance.Value;
    #endregion

    #region 静态方法
    /// <summary>
    /// Any exception from `ConnectAsync` is swallowed, so a failed first connection does not fail
    /// startup.
    /// </summary>
    public static async Task InitializeAsync()
    {
        try { await Instance.ConnectAsync(null, 60); }
        catch (Exception) { }
    }

    /// <summary>
    /// Checks `IsValueCreated` first, so shutdown never creates the singleton just to dispose it.
    /// </summary>
    public static void Shutdown()
    {
        if (LazyInstance.IsValueCreated)
            Instance.Dispose(false);
    }

    private static bool IsLanviRaMockEnabled
        => false;
    #endregion

    #region 事件
    /// <summary>
    /// 已知 LanviRa 收发设备列表变更事件
    /// </summary>
    public event Action<List<LanviRaDevice>>? LanviRaDeviceListChanged;
    public event Action<bool>? LanviRaCombinedRadioStateChanged;

    /// <summary>
    /// LanviRa 创建发送任务结果上报事件
    /// </summary>
    public event Action<int, int, int>? LanviRaCreateSendTaskResult;

    public event Action<int, string, int, int>? LanviRaTaskCreated;
    public event Action<int, string, int, int>? LanviRaTaskStateChanged;
    public event Action<int, long, long>? LanviRaTaskProgress;
    public event Action<int>? LanviRaTaskSucceeded;
    public event Action<int, int>? LanviRaTaskFailed;
    public event EventHandler<LanviRaIncomingTaskEventArgs>? LanviRaIncomingTaskArrived;
    public event EventHandler<LanviRaTaskCreatedEventArgs>? LanviRaTransferTaskCreated;
    public event EventHandler<LanviRaTaskStateChangedEventArgs>? LanviRaTransferTaskStateChanged;
    public event EventHandler<LanviRaTaskProgressEventArgs>? LanviRaTransferTaskProgress;
    public event EventHandler<LanviRaTaskSucceededEventArgs>? LanviRaTransferTaskSucceeded;
    public event EventHandler<LanviRaTaskFailedEventArgs>? LanviRaTransferTaskFailed;
    public event EventHandler<LanviRaTaskInfoUpdatedEventArgs>? LanviRaTaskInfoUpdated;
    public event EventHandler<LanviRaCurrentTaskUpdatedEventArgs>? LanviRaCurrentTaskUpdated;
    public event EventHandler<LanviRaNotStartedTaskRemovedEventArgs>? LanviRaNotStartedTaskRemoved;
    public event EventHandler<LanviRaReceivingStatusChangedEventArgs>? LanviRaReceivingStatusChanged;
    public event EventHandler<LanviRaMenuSelectionEventArgs>? LanviRaMenuSelectionRequested;
    public event EventHandler<LanviRaDialogRequestedEventArgs>? LanviRaDialogRequested;
    public event EventHandler? LanviRaHideAllTipsRequested;
    #endregion

    #region 公共方法
    /// <summary>
    /// Returns false whenever `globalEnabled` is false. Otherwise it returns the first feature
    /// whose key matches ordinally and reads that feature's `enabled`, or null if no feature
    /// matches or there is no `features` array. For example, global true with feature enabled false
    /// returns false; global missing with the feature absent returns null.
    /// </summary>
    public async Task<bool?> GetFeatureEnabledAsync(string featureKey, CancellationToken cancellationToken = default)
    {
        // Throws on a null or blank key before any request is sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(featureKey);
        string response = await InvokeViaPool(JsonRpcRequest.Create(
            "smartshare.featureSettings.getAll", id: 1), cancellationToken).ConfigureAwait(false);
        // A JSON-RPC error response throws here, before any parsing.
        ThrowIfJsonRpcError("smartshare.featureSettings.getAll", response);
        using JsonDocument document = JsonDocument.Parse(response);
        JsonElement result = UnwrapResult(document.RootElement);
        bool? globalEnabled = result.TryGetProperty("globalEnabled", out var g) ? ReadBoolean(g) : null;
        if (!result.TryGetProperty("features", out var features) || features.ValueKind != JsonValueKind.Array)
            return globalEnabled == false ? false : null;
        foreach (JsonElement feature in features.EnumerateArray())
        {
            if (feature.TryGetProperty("key", out var key)
                && string.Equals(ReadString(key), featureKey, StringComparison.Ordinal)
                && feature.TryGetProperty("enabled", out var enabled))
            {
                return globalEnabled != false && ReadBoolean(enabled);
            }
        }
        return globalEnabled == false ? false : null;
    }

    /// <summary>
    /// Entries with `deviceId` 0, `taskId` of 0 or less, or no `state` are skipped. The task type
    /// comes from `type`, else from the parsed task, else `Send`; a raw value not defined in
    /// `LanviRaTaskType` also becomes `Send`.
    /// </summary>
    public async Task<IReadOnlyList<LanviRaTaskStatusSnapshot>>
        GetLanviRaTaskStatusSnapshotsAsync(CancellationToken cancellationToken = default)
    {
        if (IsLanviRaMockEnabled)
            return Array.Empty<LanviRaTaskStatusSnapshot>();
        string response = await InvokeViaPool(JsonRpcRequest.Create(
            "smartshare.lanvira.task.status.get", id: 1), cancellationToken).ConfigureAwait(false);
        ThrowIfJsonRpcError("smartshare.lanvira.task.status.get", response);
        using JsonDocument document = JsonDocument.Parse(response);
        JsonElement result = UnwrapResult(document.RootElement);
        if (!result.TryGetProperty("statuses", out var statuses)
            || statuses.ValueKind != JsonValueKind.Array)
            return Array.Empty<LanviRaTaskStatusSnapshot>();
        var snapshots = new List<LanviRaTaskStatusSnapshot>();
        foreach (JsonElement status in statuses.EnumerateArray())
        {
            uint deviceId = status.TryGetProperty("deviceId", out var id)
                ? ReadUInt32(id) : 0;
            int taskId = status.TryGetProperty("taskId", out var taskIdValue)
                ? ReadInt32(taskIdValue) : 0;
            if (deviceId == 0 || taskId <= 0
                || !status.TryGetProperty("state", out var rawState))
                continue;
            var taskState = LanviRaProtocol.ParseTaskState(ReadInt32(rawState));
            LanviRaTaskInfo? task = status.TryGetProperty("task", out var taskValue)
                ? LanviRaProtocol.ParseTask(taskValue) : null;
            int rawType = status.TryGetProperty("type", out var typeValue)
                ? ReadInt32(typeValue)
                : task is not null ? (int)task.TaskType : (int)LanviRaTaskType.Send;
            var taskType = Enum.IsDefined(typeof(LanviRaTaskType), rawType)
                ? (LanviRaTaskType)rawType : LanviRaTaskType.Send;
            snapshots.Add(new LanviRaTaskStatusSnapshot(
                deviceId, taskId, taskState, taskType, task));
        }
        return snapshots;
    }

    /// <summary>
    /// Filters on `deviceId` and `taskId` the same way as the status query; missing progress fields
    /// default to 0.
    /// </summary>
    public async Task<IReadOnlyList<LanviRaTaskProgressSnapshot>>
        GetLanviRaTaskProgressSnapshotsAsync(CancellationToken cancellationToken = default)
    {
        if (IsLanviRaMockEnabled)
            return Array.Empty<LanviRaTaskProgressSnapshot>();
        string response = await InvokeViaPool(JsonRpcRequest.Create(
            "smartshare.lanvira.task.progress.get", id: 1), cancellationToken).ConfigureAwait(false);
        ThrowIfJsonRpcError("smartshare.lanvira.task.progress.get", response);
        using JsonDocument document = JsonDocument.Parse(response);
        JsonElement result = UnwrapResult(document.RootElement);
        if (!result.TryGetProperty("progresses", out var progresses)
            || progresses.ValueKind != JsonValueKind.Array)
            return Array.Empty<LanviRaTaskProgressSnapshot>();
        var snapshots = new List<LanviRaTaskProgressSnapshot>();
        foreach (JsonElement progress in progresses.EnumerateArray())
        {
            uint deviceId = progress.TryGetProperty("deviceId", out var id)
                ? ReadUInt32(id) : 0;
            int taskId = progress.TryGetProperty("taskId", out var taskIdValue)
                ? ReadInt32(taskIdValue) : 0;
            if (deviceId == 0 || taskId <= 0) continue;
            snapshots.Add(new LanviRaTaskProgressSnapshot(
                deviceId,
                taskId,
                progress.TryGetProperty("currentProgress", out var current)
                    ? ReadInt64(current) : 0L,
                progress.TryGetProperty("totalProgress", out var total)
                    ? ReadInt64(total) : 0L,
                progress.TryGetProperty("remainedSeconds", out var remaining)
                    ? ReadInt32(remaining) : 0));
        }
        return snapshots;
    }

    public string GetCachedLanviRaDeviceList()
    {
        if (IsLanviRaMockEnabled)
            return JsonSerializer.Serialize(new
            {
                devices = LanviRaMockDataProvider.CreateDevices()
            });
        // Returns the host's raw response string without parsing it or updating
        // `_knownLanviRaDevices`.
        return InvokeRaw("smartshare.lanvira.getCachedDeviceList", null);
    }

    /// <summary>
    /// 获取最近发现的收发设备列表（异步版）
    /// 向 LansaRaHost 发起 smartshare.lanvira.getCachedDeviceList 请求，
    /// 将结果缓存到 _knownLanviRaDevices 后触发 LanviRaDeviceListChanged 事件
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>收发设备列表；解析失败时返回空列表</returns>
    public async Task<List<LanviRaDevice>> GetCachedDeviceListAsync(CancellationToken cancellationToken = default)
    {
        if (IsLanviRaMockEnabled)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _log.Info("GetCachedDeviceListAsync: LanviRa mock mode enabled, environment=XPM2_USE_LANVIRA_MOCK_DEVICES");
            return PublishLanviRaMockDevices();
        }

        // 通过池发送请求
        string response = await InvokeViaPool(JsonRpcRequest.Create(
            "smartshare.lanvira.getCachedDeviceList", id: 1),
            cancellationToken).ConfigureAwait(false);

        _log.Info($"GetCachedDeviceListAsync raw response: {response}");
        // A JSON-RPC error throws out of the method, whereas a parse failure below is only logged
        // and yields an empty list.
        ThrowIfJsonRpcError("smartshare.lanvira.getCachedDeviceList", response);
        try
        {
            using JsonDocument document = JsonDocument.Parse(response);
            JsonElement result = UnwrapResult(document.RootElement);
            _log.Info($"GetCachedDeviceListAsync unwrapped: {result}");
            // A result without `devices` returns an empty list and leaves the cache and listeners
            // untouched.
            if (!result.TryGetProperty("devices", out var devicesElement)) {
                _log.Warn("GetCachedDeviceListAsync: no 'devices' property in unwrapped result");
            } else {
                _log.Info($"GetCachedDeviceListAsync devices array: {devicesElement}");
                List<LanviRaDevice> devices = ParseLanviRaDeviceList(devicesElement);
                _log.Info($"GetCachedDeviceListAsync parsed {devices.Count} devices");
                // The cache is replaced as a whole under its lock; the event then fires outside
                // the lock, with the same list instance that is returned.
                lock (_knownLanviRaDevices)
                {
                    _knownLanviRaDevices.Clear();
                    _knownLanviRaDevices.AddRange(devices);
                }
                LanviRaDeviceListChanged?.Invoke(devices);
                return devices;
            }
        }
        catch (Exception parseEx)
        {
            _log.Warn($"GetCachedDeviceListAsync parse failed: {parseEx.GetType().Name}: {AppLog.MaskMessage(parseEx.Message)}");
        }
        return [];
    }

    /// <summary>
    /// An id matches on the numeric `Id` formatted with the invariant culture, on `DeviceId` or on
    /// `IdHash`, and the first match wins; a null or blank id returns null without taking the lock.
    /// </summary>
    internal LanviRaDevice? GetKnownLanviRaDevice(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        lock (_knownLanviRaDevices)
            return _knownLanviRaDevices.FirstOrDefault(device =>
                device.Id.ToString(CultureInfo.InvariantCulture) == deviceId
                || device.DeviceId == deviceId || device.IdHash == deviceId);
    }

    private List<LanviRaDevice> PublishLanviRaMockDevices()
    {
        List<LanviRaDevice> devices = [.. LanviRaMockDataProvider.CreateDevices()];
        lock (_knownLanviRaDevices)
        {
            _knownLanviRaDevices.Clear();
            _knownLanviRaDevices.AddRange(devices);
        }
        LanviRaDeviceListChanged?.Invoke(devices);
        _log.Info($"LanviRa mock devices published: count={devices.Count}, " +
            $"environment={LanviRaMockDataProvider.EnvironmentVariableName}");
        return devices;
    }
    #endregion
}
