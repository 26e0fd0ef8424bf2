/*
 * Wraps named SmartShare remote methods as typed C# calls on the partial SmartShareService. These
 * cover Miracast, LanviRa task and folder handling, device ringing and battery, app and desktop
 * switches, hardware radio and earphones. Each method builds a JsonObject of parameters and passes
 * it with a method-name string to InvokeRaw, or serializes it with ToJsonString for
 * InvokeRawAsync. Most synchronous methods, and the async ones typed Task<string>, hand back the
 * raw reply text. Async setters reduce the reply to a bool through ParseOkResult, and boolean
 * getters parse it, unwrap it and read one property. The methods here keep no state of their own
 * between calls.
 */
using System.Text.Json.Nodes;

namespace RenroRix.Services.SmartShare;

public sealed partial class SmartShareService : IDisposable
{
    /// <summary>
    /// Returns false when the unwrapped result has no "state" property. TryGetProperty throws if
    /// the unwrapped element is not a JSON object, and GetBoolean throws InvalidOperationException
    /// if "state" is anything but true or false, so a malformed reply becomes an exception rather
    /// than false.
    /// </summary>
    public async Task<bool> GetAutoConnectCarAsync()
    {
        // The using declaration disposes the document at method exit and returns its pooled
        // buffers, so the element from UnwrapResult is only valid inside this method. Parse throws
        // JsonException when the reply is not valid JSON.
        using var response = System.Text.Json.JsonDocument.Parse(
            await InvokeRawAsync("smartshare.netcollab.getAutoConnectCar").ConfigureAwait(false));
        var result = UnwrapResult(response.RootElement);
        return result.TryGetProperty("state", out var state) && state.GetBoolean();
    }

    /// <summary>
    /// The flag is sent under "autoConnected", a different key from the "state" the getter reads
    /// back. The bool returned is ParseOkResult's verdict on the raw reply.
    /// </summary>
    public async Task<bool> SetAutoConnectCarAsync(bool autoConnected)
    {
        var parameters = new JsonObject
        {
            ["autoConnected"] = autoConnected
        };
        return ParseOkResult(
            await InvokeRawAsync("smartshare.netcollab.setAutoConnectCar", parameters.ToJsonString())
                .ConfigureAwait(false));
    }

    /// <summary>
    /// The "selectWindow" key is optional. StartMiracast("h", 2) sends {"idhash":"h","mode":2},
    /// while StartMiracast("h", 2, 5) also carries "selectWindow":5.
    /// </summary>
    public string StartMiracast(string idHash, int mode, int selectWindow = 0)
    {
        var parameters = new JsonObject
        {
            ["idhash"] = idHash,
            ["mode"] = mode
        };

        // Zero and any negative value both leave the key out entirely, so a window index of 0
        // cannot be sent.
        if (selectWindow > 0)
        {
            parameters["selectWindow"] = selectWindow;
        }

        return InvokeRaw("smartshare.miracast.start", parameters);
    }

    /// <summary>
    /// Follows the same rule as StartMiracast: "selectWindow" goes out only when it is greater than
    /// zero, and there is no "idhash" key.
    /// </summary>
    public string SwitchMiracastMode(int mode, int selectWindow = 0)
    {
        var parameters = new JsonObject
        {
            ["mode"] = mode
        };

        if (selectWindow > 0)
        {
            parameters["selectWindow"] = selectWindow;
        }

        return InvokeRaw("smartshare.miracast.switchMode", parameters);
    }

    public string StopMiracast()
    {
        return InvokeRaw("smartshare.miracast.stop");
    }

    /// <summary>
    /// The sync cancel returns the raw reply. CancelMiracastAsync invokes the same parameterless
    /// method but reduces the reply to a bool through ParseOkResult.
    /// </summary>
    public string CancelMiracast()
    {
        return InvokeRaw("smartshare.miracast.cancel");
    }

    public async Task<bool> CancelMiracastAsync(
        CancellationToken cancellationToken = default)
    {
        return ParseOkResult(
            await InvokeRawAsync("smartshare.miracast.cancel", cancellationToken: cancellationToken)
                .ConfigureAwait(false));
    }

    public string GetMiracastWindowList()
    {
        return InvokeRaw("smartshare.miracast.getWindowList");
    }

    /// <summary>
    /// Unlike the sync GetMiracastWindowList, which returns InvokeRaw's text untouched, this goes
    /// through InvokeResultRawAsync and hands the text to
    /// SmartShareProtocol.ParseMiracastWindowList to get typed entries.
    /// </summary>
    public async Task<IReadOnlyList<MiracastWindowInfo>> GetMiracastWindowListAsync(
        CancellationToken cancellationToken = default)
    {
        return SmartShareProtocol.ParseMiracastWindowList(
            await InvokeResultRawAsync("smartshare.miracast.getWindowList", cancellationToken: cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// The parameter shape comes from LanviRaProtocol.CreateReceiveTaskParameters, the same builder
    /// the async twin uses, so key changes belong there and affect both paths.
    /// </summary>
    public string ReceiveLanviRaTask(
        int taskId,
        string deviceId,
        int fileCount,
        int nounce,
        int channel)
    {
        return InvokeRaw(
            "smartshare.lanvira.receiveTask",
            LanviRaProtocol.CreateReceiveTaskParameters(taskId, deviceId, fileCount, nounce, channel));
    }

    /// <summary>
    /// The InvokeRawAsync task is returned without awaiting or parsing, so callers get the raw
    /// reply text.
    /// </summary>
    public Task<string> ReceiveLanviRaTaskAsync(
        int taskId,
        string deviceId,
        int fileCount,
        int nounce,
        int channel,
        CancellationToken cancellationToken = default)
    {
        var parameters = LanviRaProtocol.CreateReceiveTaskParameters(
            taskId,
            deviceId,
            fileCount,
            nounce,
            channel);
        return InvokeRawAsync(
            "smartshare.lanvira.receiveTask",
            parameters.ToJsonString(),
            cancellationToken);
    }

    /// <summary>
    /// Sends "taskId" and "deviceId". RejectLanviRaTaskAsync builds the identical object and
    /// differs only in serializing it and accepting a cancellation token.
    /// </summary>
    public string RejectLanviRaTask(int taskId, string deviceId)
    {
        var parameters = new JsonObject
        {
            ["taskId"] = taskId,
            ["deviceId"] = deviceId
        };
        return InvokeRaw("smartshare.lanvira.rejectTask", parameters);
    }

    public Task<string> RejectLanviRaTaskAsync(
        int taskId,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        var parameters = new JsonObject
        {
            ["taskId"] = taskId,
            ["deviceId"] = deviceId
        };
        return InvokeRawAsync(
            "smartshare.lanvira.rejectTask",
            parameters.ToJsonString(),
            cancellationToken);
    }

    /// <summary>
    /// Paths are copied into the array in the order given. Calling with no files sends "files": [].
    /// Passing an explicit null array makes the foreach throw NullReferenceException before
    /// anything is invoked.
    /// </summary>
    public string CreateLanviRaSendTask(
        string deviceId,
        string selectedParentDir,
        int type,
        params string[] files)
    {
        // A fresh array is needed on every call because a JsonNode can have only one parent.
        // Attaching one shared array to two JsonObjects would throw InvalidOperationException.
        var filesArray = new JsonArray();
        foreach (var file in files)
        {
            filesArray.Add(file);
        }

        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId,
            ["selectedParentDir"] = selectedParentDir,
            ["type"] = type,
            ["files"] = filesArray
        };
        return InvokeRaw("smartshare.lanvira.createSendTask", parameters);
    }

    /// <summary>
    /// Takes a plain string[] instead of params, so callers must build the array themselves. The
    /// keys and the order of paths match the sync version.
    /// </summary>
    public Task<string> CreateLanviRaSendTaskAsync(
        string deviceId,
        string selectedParentDir,
        int type,
        string[] files,
        CancellationToken cancellationToken = default)
    {
        var filesArray = new JsonArray();
        foreach (var file in files)
        {
            filesArray.Add(file);
        }

        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId,
            ["selectedParentDir"] = selectedParentDir,
            ["type"] = type,
            ["files"] = filesArray
        };
        return InvokeRawAsync(
            "smartshare.lanvira.createSendTask",
            parameters.ToJsonString(),
            cancellationToken);
    }

    /// <summary>
    /// Only the device id is supplied, and its shape comes from
    /// LanviRaProtocol.CreateSendTaskFromMenuParameters, which is shared with the async twin.
    /// </summary>
    public string CreateLanviRaSendTaskFromMenu(string deviceId)
    {
        var parameters = LanviRaProtocol.CreateSendTaskFromMenuParameters(deviceId);
        return InvokeRaw("smartshare.lanvira.createSendTaskFromMenu", parameters);
    }

    public Task<string> CreateLanviRaSendTaskFromMenuAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        var parameters = LanviRaProtocol.CreateSendTaskFromMenuParameters(deviceId);
        return InvokeRawAsync(
            "smartshare.lanvira.createSendTaskFromMenu",
            parameters.ToJsonString(),
            cancellationToken);
    }

    /// <summary>
    /// "allTask" is always serialized, so a default call such as CancelLanviRaTask("d", 7) sends
    /// {"deviceId":"d","taskId":7,"allTask":false}, not an object without the key.
    /// </summary>
    public string CancelLanviRaTask(string deviceId, int taskId, bool allTask = false)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId,
            ["taskId"] = taskId,
            ["allTask"] = allTask
        };
        return InvokeRaw("smartshare.lanvira.cancelTask", parameters);
    }

    public Task<string> CancelLanviRaTaskAsync(
        string deviceId,
        int taskId,
        bool allTask = false,
        CancellationToken cancellationToken = default)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId,
            ["taskId"] = taskId,
            ["allTask"] = allTask
        };
        return InvokeRawAsync(
            "smartshare.lanvira.cancelTask",
            parameters.ToJsonString(),
            cancellationToken);
    }

    /// <summary>
    /// Invokes a separate parameterless method, so no device or task id narrows what it cancels.
    /// </summary>
    public string CancelAllLanviRaTasks()
    {
        return InvokeRaw("smartshare.lanvira.cancelAllTaskOfAllDevice");
    }

    /// <summary>
    /// This and the next two calls pass only the named cancellationToken, leaving InvokeRawAsync's
    /// parameter argument at its default.
    /// </summary>
    public Task<string> OpenLanviRaDownloadFolderAsync(
        CancellationToken cancellationToken = default)
    {
        return InvokeRawAsync(
            "smartshare.lanvira.downloadFileExplorer",
            cancellationToken: cancellationToken);
    }

    public Task<string> OpenLanviRaMiracastSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        return InvokeRawAsync(
            "smartshare.lanvira.openMiracastExplorer",
            cancellationToken: cancellationToken);
    }

    public Task<string> ExecuteLastReceivedLanviRaFileAsync(
        CancellationToken cancellationToken = default)
    {
        return InvokeRawAsync("smartshare.lanvira.executeFile", cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns the raw reply. Reading the answer out of it is left to the caller.
    /// </summary>
    public string IsLanviRaSameAccount(string deviceId)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId
        };
        return InvokeRaw("smartshare.lanvira.isDeviceSameAccount", parameters);
    }

    /// <summary>
    /// The name is passed through as given, with no length or emptiness check here.
    /// </summary>
    public string SetLanviRaDeviceName(string deviceName)
    {
        var parameters = new JsonObject
        {
            ["deviceName"] = deviceName
        };
        return InvokeRaw("smartshare.lanvira.setDeviceName", parameters);
    }

    public string GetLanviRaDeviceName()
    {
        return InvokeRaw("smartshare.lanvira.getDeviceName");
    }

    /// <summary>
    /// Sends the folder under "downloadFolder", the same key the async setter uses.
    /// </summary>
    public string SetLanviRaDownloadFolder(string folder)
    {
        var parameters = new JsonObject
        {
            ["downloadFolder"] = folder
        };
        return InvokeRaw("smartshare.lanvira.setDownloadFolder", parameters);
    }

    public Task<string> SetLanviRaDownloadFolderAsync(
        string folder,
        CancellationToken cancellationToken = default)
    {
        var parameters = new JsonObject
        {
            ["downloadFolder"] = folder
        };
        return InvokeRawAsync(
            "smartshare.lanvira.setDownloadFolder",
            parameters.ToJsonString(),
            cancellationToken);
    }

    public string GetLanviRaDownloadFolder()
    {
        return InvokeRaw("smartshare.lanvira.getDownloadFolder");
    }

    public Task<string> GetLanviRaDownloadFolderAsync(
        CancellationToken cancellationToken = default)
    {
        return InvokeRawAsync("smartshare.lanvira.getDownloadFolder", cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Ping, Init and Uninit send no parameters and return raw text. Nothing here requires Init
    /// before other calls or blocks calls after Uninit.
    /// </summary>
    public string Ping()
    {
        return InvokeRaw("smartshare.debug.ping");
    }

    public string Init()
    {
        return InvokeRaw("smartshare.lifecycle.init");
    }

    public string Uninit()
    {
        return InvokeRaw("smartshare.lifecycle.uninit");
    }

    /// <summary>
    /// Uses the "common" namespace, whereas NotifySystemWindowVisibilityAsync targets a "system"
    /// method. They are different remote methods, not sync and async twins.
    /// </summary>
    public string NotifyWindowVisibility(bool visible)
    {
        var parameters = new JsonObject
        {
            ["visible"] = visible
        };
        return InvokeRaw("smartshare.common.windowVisibilityChange", parameters);
    }

    public async Task<bool> NotifySystemWindowVisibilityAsync(
        bool visible,
        CancellationToken cancellationToken = default)
    {
        var parameters = new JsonObject
        {
            ["visible"] = visible
        };

        return ParseOkResult(
            await InvokeRawAsync(
                    "smartshare.system.windowVisibilityChange",
                    parameters.ToJsonString(),
                    cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// tabType is passed through as an int with no range check.
    /// </summary>
    public string NotifyMainTabChange(int tabType)
    {
        var parameters = new JsonObject
        {
            ["tabType"] = tabType
        };
        return InvokeRaw("smartshare.common.mainTabChange", parameters);
    }

    public string GetDeviceBatteryLevel(string deviceId)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId
        };
        return InvokeRaw("smartshare.deviceInfo.getDeviceBatteryLevel", parameters);
    }

    public string StartRingingDevice(string deviceId)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId
        };
        return InvokeRaw("smartshare.deviceRing.startRingingDevice", parameters);
    }

    public string StopRingingDevice(string deviceId)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId
        };
        return InvokeRaw("smartshare.deviceRing.stopRingingDevice", parameters);
    }

    /// <summary>
    /// The async ring methods take no cancellation token, unlike most other async methods here.
    /// Their bool result comes from ParseOkResult.
    /// </summary>
    public async Task<bool> StartRingingDeviceAsync(string deviceId)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId
        };
        return ParseOkResult(
            await InvokeRawAsync("smartshare.deviceRing.startRingingDevice", parameters.ToJsonString())
                .ConfigureAwait(false));
    }

    public async Task<bool> StopRingingDeviceAsync(string deviceId)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId
        };
        return ParseOkResult(
            await InvokeRawAsync("smartshare.deviceRing.stopRingingDevice", parameters.ToJsonString())
                .ConfigureAwait(false));
    }

    /// <summary>
    /// The reply is awaited and then discarded, so the task completes when InvokeRawAsync does, and
    /// any exception it raises still propagates. The sync GetDeviceBatteryLevel invokes the same
    /// method and returns the reply instead.
    /// </summary>
    public async Task RequestDeviceBatteryLevelAsync(string deviceId)
    {
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId
        };
        _ = await InvokeRawAsync("smartshare.deviceInfo.getDeviceBatteryLevel", parameters.ToJsonString())
            .ConfigureAwait(false);
    }

    public string OpenShareSearch()
    {
        return InvokeRaw("smartshare.shareSearch.open");
    }

    public string GetShowNotification()
    {
        return InvokeRaw("smartshare.appSetting.getShowNotification");
    }

    public string SetShowNotification(bool show)
    {
        var parameters = new JsonObject
        {
            ["show"] = show
        };
        return InvokeRaw("smartshare.appSetting.setShowNotification", parameters);
    }

    /// <summary>
    /// The payload shape comes from LowPowerNotificationProtocol.CreatePowerSavingModeParameters,
    /// not from an inline object.
    /// </summary>
    public async Task<bool> SetLowPowerNotificationPowerSavingModeAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        var parameters = LowPowerNotificationProtocol.CreatePowerSavingModeParameters(enabled);
        return ParseOkResult(
            await InvokeRawAsync(
                    "smartshare.lowPowerNotification.powerSavingMode",
                    parameters.ToJsonString(),
                    cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// Sends the literal "{}" as parameter text, unlike the other parameterless async calls, which
    /// leave the argument at its default.
    /// </summary>
    public async Task<bool> DisconnectLowPowerNotificationChannelAsync(
        CancellationToken cancellationToken = default)
    {
        return ParseOkResult(
            await InvokeRawAsync(
                    "smartshare.lowPowerNotification.disconnectChannel",
                    "{}",
                    cancellationToken)
                .ConfigureAwait(false));
    }

    public string GetTaskbarSwitch()
    {
        return InvokeRaw("smartshare.desktop.getTaskbarSwitch");
    }

    public string SetTaskbarSwitch(bool on)
    {
        var parameters = new JsonObject
        {
            ["on"] = on
        };
        return InvokeRaw("smartshare.desktop.setTaskbarSwitch", parameters);
    }

    public string GetClipboardSyncSwitch()
    {
        return InvokeRaw("smartshare.relayBox.clipboardSync.getSwitch");
    }

    /// <summary>
    /// The key is "enabled", the same one GetClipboardSyncSwitchAsync reads back.
    /// </summary>
    public string SetClipboardSyncSwitch(bool enabled)
    {
        var parameters = new JsonObject
        {
            ["enabled"] = enabled
        };
        return InvokeRaw("smartshare.relayBox.clipboardSync.setSwitch", parameters);
    }

    /// <summary>
    /// Follows the same parse, unwrap and read pattern as GetAutoConnectCarAsync, reading
    /// "enabled". A reply without the property yields false.
    /// </summary>
    public async Task<bool> GetClipboardSyncSwitchAsync()
    {
        using var response = System.Text.Json.JsonDocument.Parse(
            await InvokeRawAsync("smartshare.relayBox.clipboardSync.getSwitch").ConfigureAwait(false));
        var result = UnwrapResult(response.RootElement);
        return result.TryGetProperty("enabled", out var enabled) && enabled.GetBoolean();
    }

    public async Task<bool> SetClipboardSyncSwitchAsync(bool enabled)
    {
        var parameters = new JsonObject
        {
            ["enabled"] = enabled
        };
        return ParseOkResult(
            await InvokeRawAsync(
                    "smartshare.relayBox.clipboardSync.setSwitch",
                    parameters.ToJsonString())
                .ConfigureAwait(false));
    }

    public string GetHandoffSwitch()
    {
        return InvokeRaw("smartshare.handoff.getSwitch");
    }

    /// <summary>
    /// Handoff uses the key "on" for both setting and reading, unlike the clipboard switch's
    /// "enabled".
    /// </summary>
    public string SetHandoffSwitch(bool on)
    {
        var parameters = new JsonObject
        {
            ["on"] = on
        };
        return InvokeRaw("smartshare.handoff.setSwitch", parameters);
    }

    public async Task<bool> GetHandoffSwitchAsync()
    {
        using var response = System.Text.Json.JsonDocument.Parse(
            await InvokeRawAsync("smartshare.handoff.getSwitch").ConfigureAwait(false));
        var result = UnwrapResult(response.RootElement);
        // The local is named enabled, but the property read is "on".
        return result.TryGetProperty("on", out var enabled) && enabled.GetBoolean();
    }

    public async Task<bool> SetHandoffSwitchAsync(bool on)
    {
        var parameters = new JsonObject
        {
            ["on"] = on
        };
        return ParseOkResult(
            await InvokeRawAsync("smartshare.handoff.setSwitch", parameters.ToJsonString())
                .ConfigureAwait(false));
    }

    /// <summary>
    /// Sends the app name together with the accept flag. The reply is reduced by ParseOkResult.
    /// </summary>
    public async Task<bool> DownloadHandoffAppAsync(string appName, bool accept)
    {
        var parameters = new JsonObject
        {
            ["appName"] = appName,
            ["accept"] = accept
        };
        return ParseOkResult(
            await InvokeRawAsync("smartshare.handoff.downloadApp", parameters.ToJsonString())
                .ConfigureAwait(false));
    }

    /// <summary>
    /// Cancel, pause and resume send no parameters and take no token. Nothing here tracks whether a
    /// download is running, so call order is not checked locally.
    /// </summary>
    public async Task<bool> CancelDownloadHandoffAppAsync()
    {
        return ParseOkResult(
            await InvokeRawAsync("smartshare.handoff.cancelDownloadApp").ConfigureAwait(false));
    }

    public async Task<bool> PauseDownloadHandoffAppAsync()
    {
        return ParseOkResult(
            await InvokeRawAsync("smartshare.handoff.pauseDownloadApp").ConfigureAwait(false));
    }

    public async Task<bool> ResumeDownloadHandoffAppAsync()
    {
        return ParseOkResult(
            await InvokeRawAsync("smartshare.handoff.resumeDownloadApp").ConfigureAwait(false));
    }

    public string GetRemoteFileManagement()
    {
        return InvokeRaw("smartshare.appSetting.getRemoteFileManagement");
    }

    public string SetRemoteFileManagement(bool enabled)
    {
        var parameters = new JsonObject
        {
            ["enabled"] = enabled
        };
        return InvokeRaw("smartshare.appSetting.setRemoteFileManagement", parameters);
    }

    /// <summary>
    /// Reads "enabled" with the same rules as the other boolean getters: a missing key gives false
    /// and a non-boolean value throws.
    /// </summary>
    public async Task<bool> GetRemoteFileManagementAsync()
    {
        using var response = System.Text.Json.JsonDocument.Parse(
            await InvokeRawAsync("smartshare.appSetting.getRemoteFileManagement")
                .ConfigureAwait(false));
        var result = UnwrapResult(response.RootElement);
        return result.TryGetProperty("enabled", out var enabled) && enabled.GetBoolean();
    }

    public async Task<bool> SetRemoteFileManagementAsync(bool enabled)
    {
        var parameters = new JsonObject
        {
            ["enabled"] = enabled
        };
        return ParseOkResult(
            await InvokeRawAsync(
                    "smartshare.appSetting.setRemoteFileManagement",
                    parameters.ToJsonString())
                .ConfigureAwait(false));
    }

    /// <summary>
    /// The enum is cast to int, so its underlying number is what gets sent under "type". The sync
    /// and async versions both interpret the reply through ParseRadioState.
    /// </summary>
    public bool GetRadioState(HwRadioType type)
    {
        var response = InvokeRaw(
            "smartshare.hwRadio.getState",
            new JsonObject { ["type"] = (int)type });
        return ParseRadioState(response);
    }

    public async Task<bool> GetRadioStateAsync(
        HwRadioType type,
        CancellationToken cancellationToken = default)
    {
        var response = await InvokeRawAsync(
                "smartshare.hwRadio.getState",
                new JsonObject { ["type"] = (int)type }.ToJsonString(),
                cancellationToken)
            .ConfigureAwait(false);
        return ParseRadioState(response);
    }

    /// <summary>
    /// This single wrapper over SmartShareRadioStateProtocol.Parse ensures both radio-state paths
    /// read the reply the same way.
    /// </summary>
    private static bool ParseRadioState(string response)
    {
        return SmartShareRadioStateProtocol.Parse(response);
    }

    public string RepairHwRadio()
    {
        return InvokeRaw("smartshare.hwRadio.repair");
    }

    /// <summary>
    /// Same parameterless repair call as RepairHwRadio, returning the unawaited raw-text task.
    /// </summary>
    public Task<string> RepairHwRadioAsync(
        CancellationToken cancellationToken = default)
    {
        return InvokeRawAsync("smartshare.hwRadio.repair", cancellationToken: cancellationToken);
    }

    /// <summary>
    /// These four sync earphone calls send "localId" without checking its sign, unlike the async
    /// earphone methods below, which reject values of zero or less.
    /// </summary>
    public string ConnectEarphone(int localId)
    {
        var parameters = new JsonObject
        {
            ["localId"] = localId
        };
        return InvokeRaw("smartshare.earphone.devices.connect", parameters);
    }

    public string RetryEarphone(int localId)
    {
        var parameters = new JsonObject
        {
            ["localId"] = localId
        };
        return InvokeRaw("smartshare.earphone.devices.retry", parameters);
    }

    public string DisconnectEarphone(int localId)
    {
        var parameters = new JsonObject
        {
            ["localId"] = localId
        };
        return InvokeRaw("smartshare.earphone.devices.disconnect", parameters);
    }

    public string UnpairEarphone(int localId)
    {
        var parameters = new JsonObject
        {
            ["localId"] = localId
        };
        return InvokeRaw("smartshare.earphone.devices.unpair", parameters);
    }

    /// <summary>
    /// The localId check runs first, so a bad id throws even when the mode is also unsupported. The
    /// int? result is whatever SmartShareProtocol.ParseEarphoneOperationCode extracts from the
    /// reply.
    /// </summary>
    public async Task<int?> SetEarphoneNoiseModeAsync(
        int localId,
        EarphoneNoiseMode mode,
        CancellationToken cancellationToken = default)
    {
        if (localId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(localId));
        }

        // Each supported mode maps to its own remote method. Any other value, including an integer
        // cast to the enum outside the three handled members, throws before anything is sent.
        var method = mode switch
        {
            EarphoneNoiseMode.Transparency => "smartshare.earphone.info.setTransMode",
            EarphoneNoiseMode.NoiseCancellation => "smartshare.earphone.info.setReduceNoiseMode",
            EarphoneNoiseMode.Close => "smartshare.earphone.info.setCloseMode",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unsupported earphone noise mode.")
        };
        // The key here is "id", whereas the other earphone calls send "localId".
        var parameters = new JsonObject
        {
            ["id"] = localId
        };

        return SmartShareProtocol.ParseEarphoneOperationCode(
            await InvokeRawAsync(method, parameters.ToJsonString(), cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// Throws for localId of zero or less before any call. The "support" value goes through
    /// ReadBoolean rather than the direct GetBoolean the other getters use.
    /// </summary>
    public async Task<bool> GetEarphoneAutoConnectSupportedAsync(
        int localId,
        CancellationToken cancellationToken = default)
    {
        if (localId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(localId));
        }

        var parameters = new JsonObject
        {
            ["localId"] = localId
        };
        using var response = System.Text.Json.JsonDocument.Parse(
            await InvokeRawAsync(
                    "smartshare.earphone.devices.isSupportAutoFlowPod",
                    parameters.ToJsonString(),
                    cancellationToken)
                .ConfigureAwait(false));
        var result = UnwrapResult(response.RootElement);
        // A reply without "support" yields false.
        return result.TryGetProperty("support", out var support) && ReadBoolean(support);
    }

    /// <summary>
    /// Same validation and parsing as the support check, but it reads the "enable" property through
    /// ReadBoolean.
    /// </summary>
    public async Task<bool> GetEarphoneAutoConnectEnabledAsync(
        int localId,
        CancellationToken cancellationToken = default)
    {
        if (localId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(localId));
        }

        var parameters = new JsonObject
        {
            ["localId"] = localId
        };
        using var response = System.Text.Json.JsonDocument.Parse(
            await InvokeRawAsync(
                    "smartshare.earphone.devices.isEnableAutoFlow",
                    parameters.ToJsonString(),
                    cancellationToken)
                .ConfigureAwait(false));
        var result = UnwrapResult(response.RootElement);
        return result.TryGetProperty("enable", out var enabled) && ReadBoolean(enabled);
    }
}
