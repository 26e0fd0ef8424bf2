/*
 * Routes LanviRa event notifications to typed C# events, keeps a locked list of known devices, and
 * wraps JSON-RPC calls for pad drag-drop cancel, share search and telephone cooperation. Device
 * add, update, remove and RSSI events edit that list under a lock and publish a copied snapshot.
 * Task events record each task's type per device and task id, later progress and success events
 * read it back, and success or failure removes it. The static readers coerce loosely typed JSON
 * into strings, numbers and booleans, returning defaults instead of throwing. Several RPC wrappers
 * turn JSON-RPC errors into exceptions; the telephone wrappers return the raw response text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroRix.Services.SmartShare;

public sealed partial class SmartShareService : IDisposable
{
    private void HandleLanviRaEvent(string method, JsonElement parameters)
    {
        // The event kind is whatever follows the prefix's length; the prefix itself is not
        // checked. For example, "smartshare.lanvira.event.taskFailed" gives "taskFailed". A method
        // shorter than the prefix makes the range slice throw. Kinds with no case below are only
        // logged.
        string eventKind = method["smartshare.lanvira.event.".Length..];
        // In mock mode only these three device-list kinds are dropped. RSSI changes and every task
        // or UI event still go through.
        if (IsLanviRaMockEnabled && eventKind is "deviceAdded" or "deviceUpdated" or "deviceRemoved")
        {
            _log.Debug("HandleLanviRaEvent ignored in mock mode: " + eventKind);
            return;
        }

        _log.Info($"HandleLanviRaEvent: {eventKind}, parameters={parameters}");

        switch (eventKind)
        {
            case "deviceAdded":
            case "deviceUpdated":
                // Upsert by numeric Id. Removing before adding keeps at most one entry per Id and
                // moves an updated device to the end of the list. A payload without "device" does
                // nothing and is not logged.
                if (parameters.TryGetProperty("device", out var deviceElement))
                {
                    LanviRaDevice device = ParseLanviRaDevice(deviceElement);
                    List<LanviRaDevice> snapshot;
                    lock (_knownLanviRaDevices)
                    {
                        // Id comes from the numeric "id" field, which reads as 0 when missing or
                        // unreadable. Devices without one share Id 0 and replace each other here.
                        _knownLanviRaDevices.RemoveAll(d => d.Id == device.Id);
                        _knownLanviRaDevices.Add(device);
                        // The copy is taken inside the lock and the event is raised outside it.
                        // Handlers therefore get a list that later edits do not change, and they
                        // never run while the lock is held.
                        snapshot = new List<LanviRaDevice>(_knownLanviRaDevices);
                    }
                    LanviRaDeviceListChanged?.Invoke(snapshot);
                    _log.Info($"LanviRa {eventKind}: {device.Name} (id={device.Id}, deviceId={device.DeviceId}, idHash={device.IdHash})");
                }
                break;

            case "deviceRemoved":
                if (parameters.TryGetProperty("deviceId", out var removeDeviceId))
                {
                    // Matches the numeric Id, not the string DeviceId, so "deviceId" must hold the
                    // number sent as "id" when the device was added. The list-changed event fires
                    // only if an entry was actually removed.
                    uint id = ReadUInt32(removeDeviceId);
                    List<LanviRaDevice>? snapshot = null;
                    lock (_knownLanviRaDevices)
                    {
                        int removed = _knownLanviRaDevices.RemoveAll(d => d.Id == id);
                        if (removed > 0)
                            snapshot = new List<LanviRaDevice>(_knownLanviRaDevices);
                    }
                    if (snapshot != null) LanviRaDeviceListChanged?.Invoke(snapshot);
                    _log.Info($"LanviRa deviceRemoved: id={id}");
                }
                break;

            case "deviceRssiChanged":
                if (parameters.TryGetProperty("deviceId", out var rssiDeviceId)
                    && parameters.TryGetProperty("rssi", out var rssiValue))
                {
                    // An RSSI report for an unknown Id changes nothing and raises no list event.
                    // It is still logged at Debug.
                    uint id = ReadUInt32(rssiDeviceId);
                    int rssi = ReadInt32(rssiValue);
                    List<LanviRaDevice>? snapshot = null;
                    lock (_knownLanviRaDevices)
                    {
                        var device = _knownLanviRaDevices.FirstOrDefault(d => d.Id == id);
                        if (device is not null)
                        {
                            device.Rssi = rssi;
                            snapshot = new List<LanviRaDevice>(_knownLanviRaDevices);
                        }
                    }
                    if (snapshot != null) LanviRaDeviceListChanged?.Invoke(snapshot);
                    _log.Debug($"LanviRa deviceRssiChanged: id={id}, rssi={rssi}");
                }
                break;

            case "hwRadioStateChanged":
                if (parameters.TryGetProperty("on", out var hwOn))
                {
                    // ReadBoolean also accepts nonzero numbers and strings such as "true" or "1".
                    // A missing "on" property raises no event.
                    bool on = ReadBoolean(hwOn);
                    LanviRaCombinedRadioStateChanged?.Invoke(on);
                    _log.Info($"LanviRa hwRadioStateChanged: {on}");
                }
                break;

            case "showFromMenuWindow":
                {
                    LanviRaMenuSelection? selection = LanviRaProtocol.ParseMenuSelection(parameters);
                    // A null parse result stops this case with a warning, so no selection event is
                    // raised.
                    if (selection is null)
                    {
                        _log.Warn("LanviRa showFromMenuWindow ignored: file summary is missing");
                        break;
                    }
                    LanviRaMenuSelectionRequested?.Invoke(
                        this,
                        new LanviRaMenuSelectionEventArgs(selection));
                    _log.Info(
                        $"LanviRa showFromMenuWindow: file={AppLog.MaskPath(selection.FileName)}, " +
                        $"fileCount={selection.FileCount}, folder={selection.IsFolder}");
                }
                break;

            case "createSendTaskResult":
                {
                    // Missing fields fall back to taskId 0, result -1 and fileCount 0, and these
                    // values go straight to subscribers.
                    int taskId = parameters.TryGetProperty("taskId", out var taskIdEl) ? ReadInt32(taskIdEl) : 0;
                    int result = parameters.TryGetProperty("result", out var resultEl) ? ReadInt32(resultEl) : -1;
                    int fileCount = parameters.TryGetProperty("fileCount", out var fcEl) ? ReadInt32(fcEl) : 0;
                    LanviRaCreateSendTaskResult?.Invoke(taskId, result, fileCount);
                    _log.Info($"LanviRa createSendTaskResult: taskId={taskId}, result={result}, fileCount={fileCount}");
                }
                break;

            case "taskArrived":
                // Both "task" and "device" must be JSON objects. If either is missing or has
                // another kind, the event is dropped with a warning.
                if (parameters.TryGetProperty("task", out var taskElement)
                    && taskElement.ValueKind == JsonValueKind.Object
                    && parameters.TryGetProperty("device", out var arrivedDeviceElement)
                    && arrivedDeviceElement.ValueKind == JsonValueKind.Object)
                {
                    LanviRaTaskInfo task = LanviRaProtocol.ParseTask(taskElement);
                    // An arriving task with no type is marked Receive. That is also the type
                    // remembered for its later progress and success events.
                    if (task.TaskType == LanviRaTaskType.None)
                        task = task with { TaskType = LanviRaTaskType.Receive };
                    LanviRaDevice senderDevice = ParseLanviRaDevice(arrivedDeviceElement);
                    RememberLanviRaTaskType(task.Key, task.TaskType);
                    LanviRaIncomingTaskArrived?.Invoke(
                        this,
                        new LanviRaIncomingTaskEventArgs(task, senderDevice));
                    _log.Info($"LanviRa taskArrived: taskId={task.TaskId}, deviceId={MaskId(task.DeviceId)}, fileCount={task.FileCount}");
                }
                else
                {
                    _log.Warn("LanviRa taskArrived ignored: task or device payload is missing");
                }
                break;

            case "taskCreated":
                if (parameters.TryGetProperty("task", out var createdTaskElement)
                    && createdTaskElement.ValueKind == JsonValueKind.Object)
                {
                    LanviRaTaskInfo task = LanviRaProtocol.ParseTask(createdTaskElement);
                    RememberLanviRaTaskType(task.Key, task.TaskType);
                    LanviRaTransferTaskCreated?.Invoke(
                        this,
                        new LanviRaTaskCreatedEventArgs(task));
                    // The args-based event fires for every task type. The positional event fires
                    // only for Send tasks.
                    if (task.TaskType == LanviRaTaskType.Send)
                        LanviRaTaskCreated?.Invoke(task.TaskId, task.DeviceId, task.FileCount, (int)task.TaskType);
                    _log.Info($"LanviRa taskCreated: taskId={task.TaskId}, deviceId={MaskId(task.DeviceId)}, fileCount={task.FileCount}, taskType={task.TaskType}");
                }
                else
                {
                    _log.Warn("LanviRa taskCreated ignored: task payload is missing");
                }
                break;

            case "taskStateChanged":
                {
                    // Missing fields become taskId 0, empty deviceId, state -1 and type -1. A key
                    // with taskId 0 or a blank deviceId is not remembered, but both events are
                    // still raised.
                    int taskId = parameters.TryGetProperty("taskId", out var taskStateTaskId) ? ReadInt32(taskStateTaskId) : 0;
                    string deviceId = parameters.TryGetProperty("deviceId", out var taskStateDeviceId) ? ReadString(taskStateDeviceId) : string.Empty;
                    int state = parameters.TryGetProperty("state", out var taskStateEl) ? ReadInt32(taskStateEl) : -1;
                    int rawTaskType = parameters.TryGetProperty("type", out var taskTypeEl) ? ReadInt32(taskTypeEl) : -1;
                    LanviRaTaskType taskType = LanviRaProtocol.ParseTaskType(rawTaskType);
                    LanviRaTaskKey key = new(deviceId, taskId);
                    RememberLanviRaTaskType(key, taskType);
                    LanviRaTransferTaskStateChanged?.Invoke(
                        this,
                        new LanviRaTaskStateChangedEventArgs(
                            key,
                            LanviRaProtocol.ParseTaskState(state),
                            taskType));
                    if (taskType == LanviRaTaskType.Send)
                        LanviRaTaskStateChanged?.Invoke(taskId, deviceId, state, rawTaskType);
                    _log.Info($"LanviRa taskStateChanged: taskId={taskId}, deviceId={MaskId(deviceId)}, state={state}, taskType={taskType}");
                }
                break;

            case "changeTaskReceivingStatus":
                {
                    // An absent "receiving" property reads as false, so it is reported as not
                    // receiving.
                    bool receiving = parameters.TryGetProperty("receiving", out var receivingEl) && ReadBoolean(receivingEl);
                    LanviRaReceivingStatusChanged?.Invoke(
                        this,
                        new LanviRaReceivingStatusChangedEventArgs(receiving));
                    _log.Info($"LanviRa changeTaskReceivingStatus: receiving={receiving}");
                }
                break;

            case "notStartedTaskRemoved":
                // Without a device object this case does nothing, not even a log line.
                if (parameters.TryGetProperty("device", out var removedDeviceEl)
                    && removedDeviceEl.ValueKind == JsonValueKind.Object)
                {
                    LanviRaNotStartedTaskRemoved?.Invoke(
                        this,
                        new LanviRaNotStartedTaskRemovedEventArgs(ParseLanviRaDevice(removedDeviceEl)));
                }
                break;

            case "updateProgress":
                {
                    int taskId = parameters.TryGetProperty("taskId", out var taskProgressTaskId) ? ReadInt32(taskProgressTaskId) : 0;
                    string deviceId = parameters.TryGetProperty("deviceId", out var taskProgressDeviceId) ? ReadString(taskProgressDeviceId) : string.Empty;
                    long current = parameters.TryGetProperty("currentProgress", out var taskCurrentEl) ? ReadInt64(taskCurrentEl) : 0L;
                    long total = parameters.TryGetProperty("totalProgress", out var taskTotalEl) ? ReadInt64(taskTotalEl) : 0L;
                    int remained = parameters.TryGetProperty("remainedSeconds", out var remainedEl) ? ReadInt32(remainedEl) : 0;
                    LanviRaTaskKey key = new(deviceId, taskId);
                    // The progress payload carries no type, so the type comes only from an earlier
                    // remembered event. Example: after taskCreated for Send with deviceId "d1" and
                    // taskId 5, updateProgress for "d1"/5 resolves to Send and also raises
                    // LanviRaTaskProgress(5, current, total). With nothing remembered the type is
                    // None, and only the args event fires.
                    LanviRaTaskType taskType = GetLanviRaTaskType(key);
                    LanviRaTransferTaskProgress?.Invoke(
                        this,
                        new LanviRaTaskProgressEventArgs(key, taskType, current, total, remained));
                    if (taskType == LanviRaTaskType.Send)
                        LanviRaTaskProgress?.Invoke(taskId, current, total);
                    _log.Info($"LanviRa updateProgress: taskId={taskId}, deviceId={MaskId(deviceId)}, taskType={taskType}, {current}/{total}");
                }
                break;

            case "taskSucceeded":
                {
                    LanviRaTaskInfo task;
                    // Accepts either a full task object or flat "taskId"/"deviceId" fields. The
                    // flat form leaves TaskType at its default, which the remembered type then
                    // fills in.
                    if (parameters.TryGetProperty("task", out var taskSucceededTask) &&
                        taskSucceededTask.ValueKind == JsonValueKind.Object)
                    {
                        task = LanviRaProtocol.ParseTask(taskSucceededTask);
                    }
                    else
                    {
                        task = new LanviRaTaskInfo
                        {
                            TaskId = parameters.TryGetProperty("taskId", out var taskSucceededId)
                                ? ReadInt32(taskSucceededId)
                                : 0,
                            DeviceId = parameters.TryGetProperty("deviceId", out var taskSucceededDeviceId)
                                ? ReadString(taskSucceededDeviceId)
                                : string.Empty
                        };
                    }
                    LanviRaTaskType rememberedType = GetLanviRaTaskType(task.Key);
                    // A type already present in the payload wins over the remembered one. The
                    // remembered type is used only when the payload gives None.
                    if (task.TaskType == LanviRaTaskType.None && rememberedType != LanviRaTaskType.None)
                        task = task with { TaskType = rememberedType };
                    LanviRaTransferTaskSucceeded?.Invoke(
                        this,
                        new LanviRaTaskSucceededEventArgs(task));
                    if (task.TaskType == LanviRaTaskType.Send)
                        LanviRaTaskSucceeded?.Invoke(task.TaskId);
                    // The entry is removed only after both events. The lookup above needs it, and
                    // no later event of this task can use it afterwards.
                    ForgetLanviRaTaskType(task.Key);
                    _log.Info($"LanviRa taskSucceeded: taskId={task.TaskId}, deviceId={MaskId(task.DeviceId)}, taskType={task.TaskType}");
                }
                break;

            case "taskFailed":
                {
                    int taskId = parameters.TryGetProperty("taskId", out var taskFailedTaskId) ? ReadInt32(taskFailedTaskId) : 0;
                    string deviceId = parameters.TryGetProperty("deviceId", out var taskFailedDeviceId) ? ReadString(taskFailedDeviceId) : string.Empty;
                    // The send-only event is chosen by the "receive" flag, not by the remembered
                    // type. Because the flag defaults to false, a payload without it counts as a
                    // send failure.
                    bool receive = parameters.TryGetProperty("receive", out var taskFailedReceive) && ReadBoolean(taskFailedReceive);
                    int error = parameters.TryGetProperty("error", out var taskFailedError) ? ReadInt32(taskFailedError) : 0;
                    LanviRaTaskKey key = new(deviceId, taskId);
                    LanviRaTransferTaskFailed?.Invoke(
                        this,
                        new LanviRaTaskFailedEventArgs(key, receive, error));
                    if (!receive)
                        LanviRaTaskFailed?.Invoke(taskId, error);
                    // Failure ends the task, so its remembered type is dropped, just as on
                    // success.
                    ForgetLanviRaTaskType(key);
                    _log.Info($"LanviRa taskFailed: taskId={taskId}, deviceId={MaskId(deviceId)}, receive={receive}, error={error}");
                }
                break;

            case "updateTaskInfo":
                {
                    // The key takes deviceId first and taskId second, matching how LanviRaTaskKey
                    // is built elsewhere in this method. No type lookup is done here.
                    LanviRaTaskKey key = new(
                        parameters.TryGetProperty("deviceId", out var fileDeviceId) ? ReadString(fileDeviceId) : string.Empty,
                        parameters.TryGetProperty("taskId", out var fileTaskId) ? ReadInt32(fileTaskId) : 0);
                    int fileCount = parameters.TryGetProperty("fileCount", out var fileCountEl) ? ReadInt32(fileCountEl) : 0;
                    string filePath = parameters.TryGetProperty("filePath", out var filePathEl) ? ReadString(filePathEl) : string.Empty;
                    LanviRaTaskInfoUpdated?.Invoke(
                        this,
                        new LanviRaTaskInfoUpdatedEventArgs(key, fileCount, filePath));
                    _log.Info($"LanviRa updateTaskInfo: taskId={key.TaskId}, deviceId={MaskId(key.DeviceId)}, fileCount={fileCount}");
                }
                break;

            case "updateCurTaskToBoundDevice":
                if (parameters.TryGetProperty("task", out var currentTaskElement) &&
                    currentTaskElement.ValueKind == JsonValueKind.Object)
                {
                    LanviRaTaskInfo task = LanviRaProtocol.ParseTask(currentTaskElement);
                    // A missing "state" gives Unknown. The task's type is remembered even though
                    // this event carries no progress.
                    LanviRaTaskState state = parameters.TryGetProperty("state", out var stateElement)
                        ? LanviRaProtocol.ParseTaskState(ReadInt32(stateElement))
                        : LanviRaTaskState.Unknown;
                    RememberLanviRaTaskType(task.Key, task.TaskType);
                    LanviRaCurrentTaskUpdated?.Invoke(
                        this,
                        new LanviRaCurrentTaskUpdatedEventArgs(task, state));
                }
                break;

            case "showPopDialog":
                {
                    // Casting an int to an enum accepts any value, including ones with no named
                    // member. A missing "type" becomes 0.
                    LanviRaDialogType type = (LanviRaDialogType)(parameters.TryGetProperty("type", out var dialogType)
                        ? ReadInt32(dialogType)
                        : 0);
                    string dialogDeviceId = parameters.TryGetProperty("deviceId", out var popDeviceId)
                        ? ReadString(popDeviceId)
                        : string.Empty;
                    LanviRaDialogRequested?.Invoke(
                        this,
                        new LanviRaDialogRequestedEventArgs(type, dialogDeviceId));
                }
                break;

            case "hideAllTips":
                // No parameters are read; the event always fires with EventArgs.Empty.
                LanviRaHideAllTipsRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private void RememberLanviRaTaskType(LanviRaTaskKey key, LanviRaTaskType taskType)
    {
        // Keys with taskId 0 or less, or a blank deviceId, are not stored. Neither is None, so a
        // later event without a type cannot erase a type already known, while a different non-None
        // type overwrites it.
        if (key.TaskId <= 0 || string.IsNullOrWhiteSpace(key.DeviceId) ||
            taskType == LanviRaTaskType.None)
        {
            return;
        }

        lock (_lanviRaTaskTypes)
            _lanviRaTaskTypes[key] = taskType;
    }

    private LanviRaTaskType GetLanviRaTaskType(LanviRaTaskKey key)
    {
        // The same key guard as storing, so keys that could never have been stored return None
        // without taking the lock.
        if (key.TaskId <= 0 || string.IsNullOrWhiteSpace(key.DeviceId))
            return LanviRaTaskType.None;
        lock (_lanviRaTaskTypes)
        {
            return _lanviRaTaskTypes.TryGetValue(key, out LanviRaTaskType taskType)
                ? taskType
                : LanviRaTaskType.None;
        }
    }

    private void ForgetLanviRaTaskType(LanviRaTaskKey key)
    {
        // Removing a key that was never stored is a harmless no-op on the dictionary.
        if (key.TaskId <= 0 || string.IsNullOrWhiteSpace(key.DeviceId))
            return;
        lock (_lanviRaTaskTypes)
            _lanviRaTaskTypes.Remove(key);
    }

    /// <summary>
    /// A non-array input gives an empty list. Non-object items are skipped, and an item whose parse
    /// throws is logged and skipped, so one bad entry does not lose the rest.
    /// </summary>
    private static List<LanviRaDevice> ParseLanviRaDeviceList(JsonElement devicesArray)
    {
        List<LanviRaDevice> result = new();
        if (devicesArray.ValueKind != JsonValueKind.Array)
            return result;

        foreach (JsonElement item in devicesArray.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            try
            {
                result.Add(ParseLanviRaDevice(item));
            }
            catch (Exception item_ex)
            {
                AppLog.Warn("[SmartShareService] ParseLanviRaDevice skipped one device: " + item_ex.GetType().Name + ": " + AppLog.MaskMessage(item_ex.Message));
            }
        }
        return result;
    }

    private static LanviRaDevice ParseLanviRaDevice(JsonElement obj)
    {
        // Each field tries several JSON names in order and keeps the first non-blank one. Example:
        // {"id":7,"modelCode":"X"} gives empty idHash, modelName "X", deviceId "7" (the number's
        // raw text), Id 7, and Name "X" through the modelName fallback.
        string idHash = FirstNotEmpty(
            ReadString(obj, "idhash"),
            ReadString(obj, "idHash"),
            ReadString(obj, "devId"));
        string? modelName = FirstNotEmpty(
            ReadString(obj, "modelName"),
            ReadString(obj, "deviceModelName"),
            ReadString(obj, "modelCode"));
        // The fallback chain reaches idHash and then modelCode. A device with none of these fields
        // gets an empty DeviceId.
        string deviceId = FirstNotEmpty(
            ReadString(obj, "deviceId"),
            ReadString(obj, "devId"),
            ReadString(obj, "id"),
            idHash,
            ReadString(obj, "modelCode"));
        // Either spelling of the flag counts. Missing booleans read as false and missing numbers
        // as 0.
        bool sameAccount = ReadBoolean(obj, "sameAccount") ||
            ReadBoolean(obj, "sameAccountDevice");
        bool foundByLyraService = ReadBoolean(obj, "foundByLyraService");

        return new LanviRaDevice
        {
            Name = FirstNotEmpty(
                ReadString(obj, "name"),
                ReadString(obj, "podName"),
                modelName),
            Id = ReadUInt32(obj, "id"),
            Address = ReadInt64(obj, "address"),
            Rssi = ReadInt32(obj, "rssi"),
            DeviceType = ReadInt32(obj, "deviceType"),
            SendState = ReadInt32(obj, "sendState"),
            ReceiveState = ReadInt32(obj, "receiveState"),
            PayloadType = ReadInt32(obj, "payloadType"),
            Discovered = ReadBoolean(obj, "discovered"),
            ForceShow = ReadBoolean(obj, "forceShow"),
            BusyWithMe = ReadBoolean(obj, "busyWithMe"),
            Offline = ReadBoolean(obj, "offline"),
            DeviceId = deviceId,
            IdHash = idHash,
            ModelName = modelName,
            Source = FirstNotEmpty(ReadString(obj, "source"), "lanvira"),
            Pinned = ReadBoolean(obj, "pinned") || ReadBoolean(obj, "isPinned"),
            SameAccount = sameAccount,
            CanUseLanviRa2nd = ReadBoolean(obj, "canUseLanviRa2nd"),
            FoundByLyraBroadcast = ReadBoolean(obj, "foundByLyraBroadcast"),
            FoundByLyraService = foundByLyraService,
            CanUseWlan = ReadBoolean(obj, "canUseWlan")
        };
    }

    private static void ThrowIfJsonRpcError(string method, string responseJson)
    {
        // Returns quietly when no JSON-RPC error is found. Otherwise it throws
        // InvalidOperationException naming the method, the code and the message.
        if (!TryReadJsonRpcError(responseJson, out int code, out string message))
            return;

        // Code -32003 adds a Chinese hint that the host rejected the caller's signature and that
        // the signature-check switch or local debug signing should be checked.
        string accessHint = code == -32003
            ? "。Host 拒绝当前调用方签名，请检查 RPC caller signature check 开关或本地调试签名配置"
            : string.Empty;
        throw new InvalidOperationException($"{method} RPC failed: code={code}, message={message}{accessHint}");
    }

    private static string ReadString(JsonElement obj, string propertyName)
    {
        // A missing property reads as an empty string, the same as JSON null.
        return obj.TryGetProperty(propertyName, out JsonElement value) ? ReadString(value) : string.Empty;
    }

    private static string ReadString(JsonElement value)
    {
        // Numbers keep their raw text, so 1.50 stays "1.50". Booleans become "true" or "false".
        // Objects and arrays become their JSON text through ToString.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
            _ => value.ToString() ?? string.Empty
        };
    }

    private static int ReadInt32(JsonElement obj, string propertyName)
    {
        return obj.TryGetProperty(propertyName, out JsonElement value) ? ReadInt32(value) : 0;
    }

    private static int ReadInt32(JsonElement value)
    {
        // Tries int, then uint within int range, then long. A long outside the int range is
        // clamped: 5000000000 gives int.MaxValue and -5000000000 gives int.MinValue. Fractions
        // such as 1.5 fail every TryGet and fall through to 0.
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt32(out int intValue))
                return intValue;
            if (value.TryGetUInt32(out uint uintValue) && uintValue <= int.MaxValue)
                return (int)uintValue;
            if (value.TryGetInt64(out long longValue))
                return longValue > int.MaxValue ? int.MaxValue : longValue < int.MinValue ? int.MinValue : (int)longValue;
        }
        // Strings go through int.TryParse with default settings, so "12" gives 12 and "12.0" or
        // "abc" give 0.
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out int parsed))
            return parsed;
        return 0;
    }

    private static uint ReadUInt32(JsonElement obj, string propertyName)
    {
        return obj.TryGetProperty(propertyName, out JsonElement value) ? ReadUInt32(value) : 0;
    }

    private static uint ReadUInt32(JsonElement value)
    {
        // Unlike ReadInt32 this does not clamp. Negative values such as -1, and values above
        // uint.MaxValue, return 0.
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetUInt32(out uint uintValue))
                return uintValue;
            if (value.TryGetInt64(out long longValue) && longValue >= 0 && longValue <= uint.MaxValue)
                return (uint)longValue;
        }
        // A numeric string such as "42" is accepted; a negative or non-numeric string gives 0.
        if (value.ValueKind == JsonValueKind.String && uint.TryParse(value.GetString(), out uint parsedUInt))
            return parsedUInt;
        return 0;
    }

    private static double ReadDouble(JsonElement obj, string propertyName)
    {
        return obj.TryGetProperty(propertyName, out JsonElement value) ? ReadDouble(value) : 0;
    }

    private static double ReadDouble(JsonElement value)
    {
        // Strings are parsed with the invariant culture, so "1.5" gives 1.5 whatever the machine's
        // locale. Missing or unparsable values give 0.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double doubleValue))
            return doubleValue;
        if (value.ValueKind == JsonValueKind.String &&
            double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
            return parsed;
        return 0;
    }

    private static bool ReadBoolean(JsonElement obj, string propertyName)
    {
        return obj.TryGetProperty(propertyName, out JsonElement value) && ReadBoolean(value);
    }

    private static bool ReadBoolean(JsonElement value)
    {
        // Numbers go through ReadInt32, so 2 is true but 0.5 reads as 0 and is false. Strings try
        // bool.TryParse (case-insensitive "True"/"false") and then an int, so "2" is true and
        // "yes" is false. Null, objects and arrays are false.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => ReadInt32(value) != 0,
            JsonValueKind.String => bool.TryParse(value.GetString(), out bool boolValue)
                ? boolValue
                : int.TryParse(value.GetString(), out int intValue) && intValue != 0,
            _ => false
        };
    }

    private static string FirstNotEmpty(params string?[] values)
    {
        // Null, empty and whitespace-only entries are all skipped. If every entry is blank the
        // result is an empty string, never null.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    #region Pad Drag Drop

    /// <summary>
    /// 展示拖拽传输进度界面
    /// </summary>
    public event Action? PadDragDropShowProgress;

    /// <summary>
    /// 拖拽传输进度
    /// </summary>
    public event Action<PadDragDropProgressEventArgs>? PadDragDropProgressChanged;

    /// <summary>
    /// 关闭拖拽传输进度界面
    /// </summary>
    public event Action? PadDragDropCloseProgress;

    /// <summary>
    /// 拖拽传输结果
    /// </summary>
    public event Action<PadDragDropResult>? PadDragDropResultReceived;

    /// <summary>
    /// 拖拽传输取消
    /// </summary>
    /// <param name="cancellationToken">取消等待</param>
    public async Task<bool> CancelPadDragDropAsync(CancellationToken cancellationToken = default)
    {
        // The two version queries run one after the other, and a JSON-RPC error from either throws
        // before any cancel is sent. PadDragDropProtocol then picks which cancel methods to call
        // from the two flags.
        bool isUsingV10 = await IsPadDragDropVersionUsingAsync(
            "smartshare.padshare.dragdrop.isUsingV10",
            cancellationToken).ConfigureAwait(false);
        bool isUsingV20 = await IsPadDragDropVersionUsingAsync(
            "smartshare.padshare.dragdrop.isUsingV20",
            cancellationToken).ConfigureAwait(false);

        IReadOnlyList<string> cancelMethods = PadDragDropProtocol.GetCancelMethods(isUsingV10, isUsingV20);
        // With no cancel method chosen nothing is sent, and the result is false.
        if (cancelMethods.Count == 0)
        {
            _log.Info("CancelPadDragDropAsync: no active drag-drop protocol");
            return false;
        }

        bool allSucceeded = true;
        // Cancels run in order. A JSON-RPC error throws and stops the loop, even if earlier
        // cancels were already sent.
        foreach (string cancelMethod in cancelMethods)
        {
            string response = await InvokeRawAsync(cancelMethod, null, cancellationToken).ConfigureAwait(false);
            ThrowIfJsonRpcError(cancelMethod, response);
            // The &= operator always evaluates its right side, so a false result does not skip the
            // remaining cancel calls. It only makes the final result false.
            allSucceeded &= ParseOkResult(response);
        }
        _log.Info($"CancelPadDragDropAsync: v10={isUsingV10}, v20={isUsingV20}, " +
                  $"cancel_count={cancelMethods.Count}, succeeded={allSucceeded}");
        return allSucceeded;
    }

    private async Task<bool> IsPadDragDropVersionUsingAsync(string method, CancellationToken cancellationToken)
    {
        string response = await InvokeRawAsync(method, null, cancellationToken).ConfigureAwait(false);
        ThrowIfJsonRpcError(method, response);
        // An unreadable but error-free response counts as "not in use", with a warning. A JSON-RPC
        // error throws instead.
        if (PadDragDropProtocol.TryParseUsingResponse(response, out bool isUsing))
            return isUsing;

        _log.Warn("IsPadDragDropVersionUsingAsync: invalid response, method=" + method);
        return false;
    }

    #endregion

    #region ShareBox

    public async Task<bool> OpenShareSearchAsync(CancellationToken cancellationToken = default)
    {
        // Sends "{}" as parameters where the other calls in this file send null, and returns the
        // parsed ok flag.
        string responseJson = await InvokeRawAsync("smartshare.shareSearch.open", "{}", cancellationToken).ConfigureAwait(false);
        return ParseOkResult(responseJson);
    }

    #endregion

    #region Telephone cooperation

    public Task<string> InitTelephoneCooperationAsync(
        CancellationToken cancellationToken = default)
    {
        // Init, uninit and releaseReply send no parameters and return the raw response text.
        // Callers must check it for errors themselves, because ThrowIfJsonRpcError is not applied
        // here.
        return InvokeRawAsync(
            "smartshare.telephoneCooperation.init",
            null,
            cancellationToken);
    }

    public Task<string> UninitTelephoneCooperationAsync(
        CancellationToken cancellationToken = default)
    {
        return InvokeRawAsync(
            "smartshare.telephoneCooperation.uninit",
            null,
            cancellationToken);
    }

    public Task<string> AnswerTelephoneAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // Answer, reject and hangup differ only in the operation name passed to
        // InvokeTelephoneOperationAsync with the device id.
        return InvokeTelephoneOperationAsync(
            "answer",
            deviceId,
            cancellationToken);
    }

    public Task<string> RejectTelephoneAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        return InvokeTelephoneOperationAsync(
            "reject",
            deviceId,
            cancellationToken);
    }

    public Task<string> HangupTelephoneAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        return InvokeTelephoneOperationAsync(
            "hangup",
            deviceId,
            cancellationToken);
    }

    public Task<string> SetTelephoneSilenceAsync(
        string deviceId,
        bool silence,
        CancellationToken cancellationToken = default)
    {
        // The method is not async, so a null, empty or whitespace deviceId throws straight from
        // the call, before any task is returned or request sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);

        JsonObject parameters = new()
        {
            ["deviceId"] = deviceId,
            ["silence"] = silence
        };
        return InvokeRawAsync(
            "smartshare.telephoneCooperation.silence",
            parameters.ToJsonString(),
            cancellationToken);
    }

    public Task<string> ReleaseTelephoneReplyAsync(
        CancellationToken cancellationToken = default)
    {
        return InvokeRawAsync(
            "smartshare.telephoneCooperation.releaseReply",
            null,
            cancellationToken);
    }

    public Task<string> RingTelephoneAsync(
        string deviceId,
        string address,
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        // Ring passes the device id, address and name to InvokeTelephoneDataOperationAsync under
        // the "ring" operation.
        return InvokeTelephoneDataOperationAsync(
            "ring",
            deviceId,
            address,
            deviceName,
            cancellationToken);
    }

    public Task<string> TransferTelephoneAsync(
        string deviceId,
        string address,
        string deviceName,
        ulong connectTimeMillis = 0,
        uint connectDurationMillis = 0,
        CancellationToken cancellationToken = default)
    {
        // Builds the same device parameters as ring and then adds the two timing fields. Both
        // default to 0, and that value is sent rather than left out.
        JsonObject parameters = CreateTelephoneDataParameters(deviceId, address, deviceName);
        parameters["connectTimeMillis"] = connectTimeMillis;
        parameters["connectDurationMillis"] = connectDurationMillis;
        return InvokeRawAsync(
            "smartshare.telephoneCooperation.transfer",
            parameters.ToJsonString(),
            cancellationToken);
    }

    #endregion
}
