/*
 * Starts or reuses the external host process, forwards camera-cooperation and mouse-trigger
 * notifications from RPC to events and the camera ball service, and queries devices, cameras and
 * pinned devices through InvokeRawAsync. EnsureHostStartedAsync first waits out host processes
 * left over from an earlier run, then either adopts a running host or launches a new one that is
 * told this process's id. Device queries share the _knownDevices cache, which is read and copied
 * under a lock on the list. Dispose tears down in a fixed order: the callback unregister RPC goes
 * through _pool, so it runs before the pool is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Logging;
using RenroRix.Services.SmartShare.Rpc;

namespace RenroRix.Services.SmartShare;

public sealed partial class SmartShareService : IDisposable
{
    /// <summary>
    /// Does nothing unless privacy is accepted. The timeout only caps how long stale hosts are
    /// awaited, and never beyond 10 seconds. A missing executable or a null Process.Start result
    /// returns without an exception, so callers cannot tell it apart from success. Start failures
    /// are logged and rethrown.
    /// </summary>
    private async Task EnsureHostStartedAsync(string hostExePath, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!privacyAllowed)
        {
            _log.Info("EnsureHostStarted skipped: privacy is not accepted");
            return;
        }

        string executable = ResolveHostExecutable(hostExePath);
        string processName = Path.GetFileNameWithoutExtension(executable);
        // This process's start time is the boundary: any host that started earlier belongs to an
        // earlier app run and counts as stale.
        DateTime currentProcessStartTime = Process.GetCurrentProcess().StartTime;
        Process[] processes = Process.GetProcessesByName(processName);
        _log.Info($"EnsureHostStarted: executable={AppLog.MaskPath(executable)}, " +
            $"timeout_ms={timeout.TotalMilliseconds:0}, discovered_processes={processes.Length}");

        Process[] staleProcesses = processes
            .Where(process =>
            {
                // StartTime throws for processes that have already exited or cannot be queried;
                // such entries are treated as not stale so they never block startup.
                try
                {
                    return process.StartTime < currentProcessStartTime;
                }
                catch
                {
                    return false;
                }
            })
            .ToArray();
        if (staleProcesses.Length > 0)
        {
            // The deadline is min(10 s, timeout). For example, a 30 s timeout waits at most 10 s,
            // a 4 s timeout waits 4 s, and a zero or negative timeout skips the loop and goes
            // straight to the check below.
            DateTimeOffset waitDeadline = DateTimeOffset.UtcNow +
                TimeSpan.FromSeconds(Math.Min(10d, timeout.TotalSeconds));
            foreach (Process stale in staleProcesses)
            {
                AppLog.Warn($"[SmartShareService] Stale Host process detected: " +
                    $"PID={stale.Id}, waiting for natural exit");
            }

            // Polls every 200 ms. Cancellation surfaces as OperationCanceledException from either
            // ThrowIfCancellationRequested or Task.Delay.
            while (DateTimeOffset.UtcNow < waitDeadline && staleProcesses.Any(IsProcessRunning))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);
            }

            // If an old host is still alive, this throws rather than starting a second host next
            // to it.
            if (staleProcesses.Any(IsProcessRunning))
            {
                _log.Warn("EnsureHostStarted: stale Host processes did not exit before timeout");
                throw new TimeoutException("LansaRaHost 旧进程仍在退出，未启动新 Host。");
            }

            _log.Info("EnsureHostStarted: stale Host processes exited before timeout");
        }

        // Uses the same snapshot as before. Stale processes are known to have exited by now, so
        // only hosts started after this app, or whose start time was unreadable, can be adopted.
        // Only the first one is tracked.
        Process[] running = processes
            .Where(IsProcessRunning)
            .ToArray();
        if (running.Length > 0)
        {
            Process reused = running[0];
            _log.Info($"EnsureHostStarted: reusing running Host process, pid={reused.Id}");
            TrackHostProcess(reused);
            return;
        }

        if (!File.Exists(executable))
        {
            AppLog.Warn("[SmartShareService] Host executable not found: " + AppLog.MaskPath(executable));
            return;
        }

        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = executable
            };
            // Runs the host from its own folder. GetDirectoryName returns null only for a root
            // path, in which case the app base directory is used.
            startInfo.WorkingDirectory = Path.GetDirectoryName(executable) ?? AppContext.BaseDirectory;
            startInfo.UseShellExecute = false;
            // ArgumentList passes each argument separately, so no quoting is needed. The pid is
            // formatted with the invariant culture, so its digits do not depend on the user's
            // locale.
            startInfo.ArgumentList.Add("--owner-pid");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            _log.Info($"EnsureHostStarted: starting Host executable={AppLog.MaskPath(executable)}, " +
                $"owner_pid={Environment.ProcessId}");
            // Process.Start can return null when no new process was started; that case is logged
            // and treated like a missing host.
            Process? process = Process.Start(startInfo);
            if (process is null)
            {
                _log.Warn("EnsureHostStarted: Process.Start returned null");
                return;
            }

            TrackHostProcess(process);
            _log.Info($"EnsureHostStarted: Host process started, pid={process.Id}");
        }
        catch (Exception exception)
        {
            // The message is masked before logging, and the bare throw keeps the original stack
            // trace for the caller.
            AppLog.Error("[SmartShareService] Failed to start Host: " + AppLog.MaskMessage(exception.Message), exception);
            throw;
        }
    }

    /// <summary>
    /// HasExited throws when the Process has no associated process or access is denied; both cases
    /// count as not running.
    /// </summary>
    private static bool IsProcessRunning(Process process)
    {
        try
        {
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks in order: the configured path after environment-variable expansion, then
    /// BaseDirectory/LansaRa/LansaRaHost.exe, then the executable directly in BaseDirectory. If
    /// none exists, it still returns a path (the configured one, else the default), and
    /// EnsureHostStartedAsync checks existence again afterwards.
    /// </summary>
    private static string ResolveHostExecutable(string configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            string configured = Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredPath));
            if (File.Exists(configured))
            {
                return configured;
            }
        }

        string defaultPath = Path.Combine(AppContext.BaseDirectory, "LansaRa", "LansaRaHost.exe");
        if (File.Exists(defaultPath))
        {
            return defaultPath;
        }

        foreach (string fileName in new[] { "LansaRaHost.exe", "LansaRaHost.exe" })
        {
            string candidate = Path.Combine(AppContext.BaseDirectory, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Nothing exists on disk here. A configured path is returned even though it is missing, so
        // the later "not found" log names the path the user set.
        return string.IsNullOrWhiteSpace(configuredPath)
            ? defaultPath
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredPath));
    }

    /// <summary>
    /// Keeps only the last four characters for logs. For example, "abcdef12" becomes "****ef12",
    /// while "abcd", null and whitespace all become "****".
    /// </summary>
    private static string MaskId(string? id)
    {
        return string.IsNullOrWhiteSpace(id) ? "****" :
            id.Length > 4 ? "****" + id[^4..] : "****";
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. Keeping the first 8 yields a short id of
    /// 32 random bits for correlating log lines; it is not guaranteed to be unique.
    /// </summary>
    private static string CreateDiagnosticOperationId()
    {
        return Guid.NewGuid().ToString("N")[..8];
    }

    /// <summary>
    /// Builds a log line with masked ids, for example "account=****1a2b, version=3, accountCount=1,
    /// currentAccountDeviceCount=2, currentAccountDeviceIds=[****aaaa,****bbbb]". An empty device
    /// list prints "[]".
    /// </summary>
    private static string DescribePinnedSnapshot(PinnedDevicesSnapshot snapshot)
    {
        string[] currentAccountDeviceIds = snapshot.CurrentAccountDevices
            .Select(device => MaskId(device.DeviceId))
            .ToArray();
        string deviceList = currentAccountDeviceIds.Length == 0
            ? "[]"
            : "[" + string.Join(",", currentAccountDeviceIds) + "]";
        return $"account={MaskId(snapshot.CurrentAccountId)}, " +
            $"version={snapshot.Version}, " +
            $"accountCount={snapshot.Accounts.Count}, " +
            $"currentAccountDeviceCount={currentAccountDeviceIds.Length}, " +
            $"currentAccountDeviceIds={deviceList}";
    }

    /// <summary>
    /// Reads the bridge field once into a local so the null check and the use see the same object.
    /// Runs only while connected. It blocks synchronously because Dispose is synchronous, and every
    /// failure is logged and swallowed so disposal always continues.
    /// </summary>
    private void TryUnregisterCallbackOnExit()
    {
        CallbackBridge? bridge = callbackBridge;
        if (!connected || bridge is null)
        {
            return;
        }

        try
        {
            string clientId = bridge.ClientId;
            JsonObject parameters = new JsonObject
            {
                ["clientId"] = clientId
            };
            JsonRpcRequest request = JsonRpcRequest.Create("smartshare.callback.unregister", parameters);
            Task<string> task = _pool.InvokeAsync(request);
            // Waits at most 2 s. On a timeout the RPC task is left running and this method
            // returns. A faulted task makes Wait throw AggregateException, which the catch below
            // logs.
            if (!task.Wait(TimeSpan.FromSeconds(2)))
            {
                _log.Warn("Dispose: callback unregister timeout, clientId=" + clientId);
                return;
            }

            // The task has completed successfully at this point, so GetResult returns the response
            // string immediately.
            string response = task.GetAwaiter().GetResult();
            _log.Info("Dispose: callback unregistered, clientId=" + clientId + ", response=" + response);
        }
        catch (Exception exception)
        {
            _log.Warn("Dispose: callback unregister failed: " + exception.GetType().Name + ": " +
                AppLog.MaskMessage(exception.Message));
        }
    }

    /// <summary>
    /// Notifications for UI and other services. Handlers run synchronously on the thread that
    /// raises the event, inside the raiser's call, so a slow handler delays the RPC event handling
    /// that raised it.
    /// </summary>
    public event Action<List<SmartShareDevice>>? DeviceListChanged;
    public event Action<List<SmartShareDevice>>? DeviceCenterListChanged;
    public event Action<SmartShareDevice, bool>? DeviceConnectResult;
    public event Action<string>? DeviceDisconnected;
    public event Action<string, DeviceFeatureType, bool>? DeviceFeatureChanged;
    public event Action<string, DesktopShareRuntimeState>? DesktopScreenShareStateChanged;
    public event Action? DesktopSwitchOffWindowRequested;
    public event Action? DesktopPhoneAppUninstalledRequested;
    public event Action? DesktopMaxScreenWarningRequested;
    public event Action? DesktopUnsupportedScreenShareRequested;
    public event Action? DesktopScreenShareConflictRequested;
    public event Action<string>? DesktopScreenSharePermissionRequested;
    public event Action? DesktopPhoneSettingClosedTipRequested;
    public event Action? DesktopApUsedWindowRequested;
    public event Action<int>? DesktopRunPinAppTipsRequested;
    public event Action<string>? AudioShareShowMsg;
    public event Action? AudioShareCloseMsg;
    public event Action<int, string, string>? NfcShareArrived;
    public event Action<string, string>? NfcShareFailed;
    public event Action<int, string, string>? NfcShareSucceeded;
    public event Action<NetCollabStateChange>? NetCollabStateChanged;
    public event Action<string, string>? NetCollabDeviceNameChanged;
    public event Action<string>? NetCollabConnectRequested;
    public event Action<string>? NetCollabConnectCancelled;
    public event Action<bool>? NetCollabConnectTerminated;
    public event Action<string>? NetCollabConnectStarted;
    public event Action<NetCollabToastMessage>? NetCollabToast;
    public event Action<bool>? FirewallPromptRepair;
    public event Action<string>? PadShareStarting;
    public event Action<string, bool>? PadShareStateChanged;
    public event Action<string, bool>? PadShareAvailabilityChanged;
    public event Action<string, int>? PadShareExceptionOccurred;
    public event Action<PadCooperationStateChange>? PadCooperationStateChanged;
    public event Action? HandoffShowProgressWindow;
    public event Action? HandoffHideProgressWindow;
    public event Action<double, double>? HandoffUpdateProgress;
    public event Action<int, int>? HandoffPreemtFailed;
    public event Action<string, string, bool>? HandoffShowInstallYybWindow;
    public event Action<string, string>? HandoffShowInstallingWindow;
    public event Action<double, double, double, string>? HandoffUpdateInstallingProgress;
    public event Action? HandoffCloseInstallingWindow;
    public event Action<string, bool>? MiracastStateChanged;
    public event Action<MiracastStateChange>? MiracastRuntimeStateChanged;
    public event Action<MiracastFirstPictureChange>? MiracastFirstPictureChanged;
    public event Action<MiracastMonitorPositionChange>? MiracastMonitorPositionChanged;
    public event Action<string>? MiracastSelectWindowHideRequested;
    public event Action<MiracastDeviceIdentityChange>? MiracastDeviceIdentityChanged;
    public event Action<MiracastVerifyResultChange>? MiracastVerifyResultChanged;
    public event Action<MiracastLanviRaProcessingRequest>? MiracastLanviRaProcessingRequested;
    public event Action<MiracastLanviRaProcessingResolution>? MiracastLanviRaProcessingResolved;
    public event Action<bool>? WiFiStateChanged;
    public event Action<bool>? BluetoothStateChanged;
    public event Action<HwRadioType?>? HwRadioRepairFailed;
    public event Action<LowPowerNotificationArrivedEvent>? LowPowerNotificationArrived;
    public event Action<LowPowerNotificationPowerSavingModeActivatedEvent>? LowPowerNotificationPowerSavingModeActivated;
    public event Action? LowPowerNotificationChannelDisconnected;
    public event Action<string, int, bool>? PhoneBatteryLevelChanged;
    public event Action? DeviceBatteryLevelUpdateRequested;
    public event Action<string, bool>? DeviceNfcUsageVisibilityChanged;
    public event Action<string, string, string>? DeviceMetadataUpdated;
    public event Action<string, string>? DeviceModelImageChanged;
    public event Action<string, bool>? PhoneLockStateChanged;
    public event Action<string, string>? PhoneNameUpdated;
    public event Action<string, string, string, string, string, int>? ActiveAppUpdated;
    public event Action<string, bool, bool>? DeviceSupportRingChanged;
    public event Action<string, DeviceRingRuntimeState>? DeviceRingStatusChanged;
    public event Action<string, int, int>? DeviceRingErrorOccurred;
    public event Action<TelephoneToastShowEvent>? TelephoneToastShowReceived;
    public event Action<TelephoneActiveEvent>? TelephoneActiveReceived;
    public event Action<TelephoneContactNameUpdateEvent>? TelephoneContactNameUpdated;
    public event Action<TelephoneTimeUpdateEvent>? TelephoneTimeUpdated;
    public event Action<TelephoneToastCloseEvent>? TelephoneToastClosed;
    public event Action<TelephoneToastExceptionEvent>? TelephoneToastExceptionReceived;
    public event Action<uint, string, string, bool, string>? EarphonePopupReceived;
    public event Action<uint, string>? EarphonePopupNameChanged;
    public event Action<uint, string>? EarphonePopupConnectStateChanged;
    public event Action<uint, bool>? EarphonePopupSameAccountChanged;
    public event Action<uint, string>? EarphonePopupDevicePicChanged;
    public event Action<uint>? EarphonePopupClose;
    public event Action<int, int, int>? EarphoneConnectStateChanged;
    public event Action<int, int>? EarphoneMmaStatusChanged;
    public event Action<System.Text.Json.JsonElement>? EarphoneDeviceAdded;
    public event Action<int>? EarphoneDeviceRemoved;
    public event Action<int, string>? EarphoneNameChanged;
    public event Action<int, bool>? EarphoneSameAccountChanged;
    public event Action<int, EarphoneNoiseMode>? EarphoneNoiseModeChanged;
    public event Action<int, string>? EarphoneWearErrorOccurred;
    /// <summary>
    /// Internal events, visible only within this assembly.
    /// </summary>
    internal event Action<PinnedDevicesSnapshot>? PinnedDevicesChanged;
    internal event Action<string>? PinnedAccountChanged;
    public event Action<bool>? InterconnectPowerSavingChanged;
    public event Action<bool>? CameraBallShowStateChanged;
    public event Action<string>? CameraCombinedPromptShowReceived;
    public event Action? CameraCombinedPromptClosed;

    /// <summary>
    /// Null until SetCameraBallService is called. All uses below go through ?., so camera events
    /// that arrive earlier are not forwarded to the service, but the public camera events are still
    /// raised.
    /// </summary>
    public CameraBallService? CameraBallService => _cameraBallService;

    /// <summary>
    /// Replaces any earlier instance without disposing it; later camera events go to the new one.
    /// </summary>
    public void SetCameraBallService(CameraBallService cameraBallService)
    {
        _cameraBallService = cameraBallService;
    }

    /// <summary>
    /// Returns the raw RPC response unchanged after also feeding the parsed camera list to the
    /// camera ball service. RPC and parse exceptions propagate to the caller.
    /// </summary>
    public async Task<string> GetCameraListAsync(CancellationToken cancellationToken = default)
    {
        string result = await InvokeRawAsync("smartshare.cameraCooperation.getCameraList", null, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<CameraCooperationCameraInfo> cameras =
            CameraCooperationProtocol.ParseCameraListResponse(result);
        _log.Info($"Camera list received from RPC response: count={cameras.Count}");
        _cameraBallService?.ReplaceDistributedCameras(cameras);
        return result;
    }

    /// <summary>
    /// Returns true whenever the RPC completes without throwing; the response content is not
    /// inspected, so failures only surface as exceptions.
    /// </summary>
    public async Task<bool> SelectCombinedCameraAsync(
        string cameraId,
        string facing,
        bool isSelected,
        bool isReset,
        CancellationToken cancellationToken = default)
    {
        JsonObject parameters = new JsonObject
        {
            ["cameraId"] = cameraId,
            ["facing"] = facing,
            ["isSelected"] = isSelected,
            ["isReset"] = isReset
        };
        await InvokeRawAsync("smartshare.cameraCooperation.selectCombinedCamera", parameters.ToJsonString(), cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The method must start with the "smartshare.cameraCooperation.event." prefix; a shorter
    /// method string makes Substring throw. For example,
    /// "smartshare.cameraCooperation.event.openClose" becomes "openClose" and is forwarded as
    /// "cameraCooperation.event.openClose". Unknown names fall through the switch with no log.
    /// </summary>
    private void HandleCameraCooperationEvent(string method, System.Text.Json.JsonElement parameters)
    {
        string eventName = method.Substring("smartshare.cameraCooperation.event.".Length);
        _log.Info("HandleCameraCooperationEvent: " + eventName);

        // The payload is extracted once and shared by every case.
        string payloadJson = CameraCooperationProtocol.GetPayloadJson(parameters);

        switch (eventName)
        {
            case "showCameraBall":
            {
                // The camera ball service handles the event before CameraBallShowStateChanged
                // subscribers run.
                bool visible = CameraCooperationProtocol.ParseShowCameraBall(parameters);
                _cameraBallService?.HandleEvent("cameraCooperation.event.showCameraBall", payloadJson);
                CameraBallShowStateChanged?.Invoke(visible);
                break;
            }
            case "showCombinedPrompt":
            {
                // The service is updated first; the reason is parsed only for the public event.
                _cameraBallService?.HandleEvent("cameraCooperation.event.showCombinedPrompt", payloadJson);
                string reason = CameraCooperationProtocol.ParseShowCombinedPrompt(parameters);
                CameraCombinedPromptShowReceived?.Invoke(reason);
                break;
            }
            case "closeCombinedPrompt":
            {
                _cameraBallService?.HandleEvent("cameraCooperation.event.closeCombinedPrompt", payloadJson);
                CameraCombinedPromptClosed?.Invoke();
                break;
            }
            // The remaining cases only reach the camera ball service and raise no public event.
            case "exception":
                _cameraBallService?.HandleEvent("cameraCooperation.event.exception", payloadJson);
                break;
            case "closeExceptionPrompt":
                _cameraBallService?.HandleEvent("cameraCooperation.event.closeExceptionPrompt", payloadJson);
                break;
            case "openClose":
                _cameraBallService?.HandleEvent("cameraCooperation.event.openClose", payloadJson);
                break;
            case "firstUsed":
                _cameraBallService?.HandleEvent("cameraCooperation.event.firstUsed", payloadJson);
                break;
            case "addLocalCamera":
                _cameraBallService?.HandleEvent("cameraCooperation.event.addLocalCamera", payloadJson);
                break;
            case "addDistributedCamera":
                _cameraBallService?.HandleEvent("cameraCooperation.event.addDistributedCamera", payloadJson);
                break;
            case "removeDistributedCamera":
                _cameraBallService?.HandleEvent("cameraCooperation.event.removeDistributedCamera", payloadJson);
                break;
            case "clearDistributedCamera":
                _cameraBallService?.HandleEvent("cameraCooperation.event.clearDistributedCamera", payloadJson);
                break;
            case "updateCameraBallState":
                _cameraBallService?.HandleEvent("cameraCooperation.event.updateCameraBallState", payloadJson);
                break;
            case "resetSelectItem":
                _cameraBallService?.HandleEvent("cameraCooperation.event.resetSelectItem", payloadJson);
                break;
        }
    }

    /// <summary>
    /// Strips the "smartshare.padshare.event.mouseTrigger." prefix and reads each field with a
    /// fallback: a missing direction or posX becomes 0 and a missing boolean becomes false.
    /// Unrecognized names are logged and ignored.
    /// </summary>
    private void HandleMouseTriggerEvent(string method, System.Text.Json.JsonElement parameters)
    {
        string eventName = method.Substring("smartshare.padshare.event.mouseTrigger.".Length);
        _log.Info("HandleMouseTriggerEvent: " + eventName);

        switch (eventName)
        {
            case "triggerWindowShow":
            {
                // When present, posX must be a JSON number. A fractional or out-of-range value
                // fails TryGetInt64 and becomes 0; for example, 12.5 gives 0.
                int direction = parameters.TryGetProperty("direction", out System.Text.Json.JsonElement dirEl)
                    ? ReadInt32(dirEl) : 0;
                long posX = parameters.TryGetProperty("posX", out System.Text.Json.JsonElement posEl)
                    && posEl.TryGetInt64(out long px) ? px : 0;
                IReadOnlyList<DeviceModel> devices = ParseMouseTriggerDevices(parameters);
                MouseTriggerWindowShow?.Invoke(new MouseTriggerWindowShowInfo(direction, posX, devices));
                _log.Info($"mouseTrigger.triggerWindowShow: direction={direction}, posX={posX}, " +
                    $"devices={devices.Count}");
                break;
            }
            case "triggerWindowClose":
                MouseTriggerWindowClose?.Invoke();
                _log.Info("mouseTrigger.triggerWindowClose");
                break;
            case "connectResult":
            {
                // A missing "success" property reports a failed connection.
                bool success = parameters.TryGetProperty("success", out System.Text.Json.JsonElement sucEl)
                    && ReadBoolean(sucEl);
                MouseTriggerConnectResult?.Invoke(success);
                _log.Info($"mouseTrigger.connectResult: success={success}");
                break;
            }
            case "confirmResult":
            {
                string deviceId = ReadMouseTriggerDeviceId(parameters);
                // A missing "canStart" property reports that the device cannot start.
                bool canStart = parameters.TryGetProperty("canStart", out System.Text.Json.JsonElement csEl)
                    && ReadBoolean(csEl);
                MouseTriggerConfirmResult?.Invoke(deviceId, canStart);
                _log.Info($"mouseTrigger.confirmResult: deviceId={MaskId(deviceId)}, " +
                    $"canStart={canStart}");
                break;
            }
            case "promptWindowShow":
            {
                int direction = parameters.TryGetProperty("direction", out System.Text.Json.JsonElement dirEl)
                    ? ReadInt32(dirEl) : 0;
                long posX = parameters.TryGetProperty("posX", out System.Text.Json.JsonElement posEl)
                    && posEl.TryGetInt64(out long px) ? px : 0;
                MouseTriggerPromptWindowShow?.Invoke(new MouseTriggerPromptWindowShowInfo(direction, posX));
                _log.Info($"mouseTrigger.promptWindowShow: direction={direction}, " +
                    $"posX={posX}");
                break;
            }
            // The DeviceModel event fires only when the device parses; the id-only event then
            // fires in every case, after it.
            case "deviceAdd":
            {
                string addDeviceId = ReadMouseTriggerDeviceId(parameters);
                if (TryParseMouseTriggerDevice(parameters, out DeviceModel? device))
                {
                    MouseTriggerDeviceAdded?.Invoke(device);
                }
                MouseTriggerDeviceAdd?.Invoke(addDeviceId);
                _log.Info("mouseTrigger.deviceAdd: " + MaskId(addDeviceId));
                break;
            }
            // Same pairing as deviceAdd: the detailed lost event fires only on a successful parse,
            // the id event always.
            case "deviceLost":
            {
                string lostDeviceId = ReadMouseTriggerDeviceId(parameters);
                if (TryParseMouseTriggerDevice(parameters, out DeviceModel? device))
                {
                    MouseTriggerDeviceLostInfo?.Invoke(device);
                }
                MouseTriggerDeviceLost?.Invoke(lostDeviceId);
                _log.Info("mouseTrigger.deviceLost: " + MaskId(lostDeviceId));
                break;
            }
            default:
                _log.Info("mouseTrigger event (unhandled): " + eventName);
                break;
        }
    }

    /// <summary>
    /// Raised by HandleMouseTriggerEvent. Subscribers to the string-id device events see every add
    /// and loss, while those on the DeviceModel events miss devices that fail to parse.
    /// </summary>
    public event Action<MouseTriggerWindowShowInfo>? MouseTriggerWindowShow;
    public event Action? MouseTriggerWindowClose;
    public event Action<bool>? MouseTriggerConnectResult;
    public event Action<string, bool>? MouseTriggerConfirmResult;
    public event Action<MouseTriggerPromptWindowShowInfo>? MouseTriggerPromptWindowShow;
    public event Action<string>? MouseTriggerDeviceAdd;
    public event Action<string>? MouseTriggerDeviceLost;
    public event Action<DeviceModel>? MouseTriggerDeviceAdded;
    public event Action<DeviceModel>? MouseTriggerDeviceLostInfo;

    /// <summary>
    /// Sends {"show": isOpen} and returns what ParseOkResult reports for the response.
    /// </summary>
    public async Task<bool> SetMouseTriggerWindowStatusAsync(bool isOpen)
    {
        JsonObject parameters = new JsonObject
        {
            ["show"] = isOpen
        };
        string result = await InvokeRawAsync("smartshare.padshare.mouseTrigger.triggerWindowStatus", parameters.ToJsonString()).ConfigureAwait(false);
        return ParseOkResult(result);
    }

    /// <summary>
    /// Sends {"on": isOn} and returns what ParseOkResult reports for the response.
    /// </summary>
    public async Task<bool> SetMouseTriggerPadShareStatusAsync(bool isOn)
    {
        JsonObject parameters = new JsonObject
        {
            ["on"] = isOn
        };
        string result = await InvokeRawAsync("smartshare.padshare.mouseTrigger.padShareStatus", parameters.ToJsonString()).ConfigureAwait(false);
        return ParseOkResult(result);
    }

    /// <summary>
    /// Any exception from the RPC or parsing is logged and yields an empty list, so an empty result
    /// can mean failure as well as no devices. The known-device cache is replaced only when a
    /// "devices" array is present.
    /// </summary>
    public async Task<List<SmartShareDevice>> GetDeviceCenterListAsync(bool notifyFrontend = false)
    {
        try
        {
            string response = await InvokeRawAsync("smartshare.deviceCenter.getDeviceList").ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(response);
            JsonElement result = UnwrapResult(document.RootElement);
            if (!result.TryGetProperty("devices", out JsonElement devicesElement) ||
                devicesElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return new List<SmartShareDevice>();
            }

            List<SmartShareDevice> devices = ReplaceKnownDevices(ParseDeviceList(devicesElement));
            if (notifyFrontend)
            {
                // When asked, re-emits the fetched list as a synthetic devicesChanged notification
                // through CallbackEventReceived, so listeners get the same shape the host pushes.
                JsonObject notificationParameters = new JsonObject
                {
                    ["devices"] = JsonNode.Parse(devicesElement.GetRawText())
                };
                // A JsonNode can have only one parent, so "data" gets a DeepClone while "params"
                // takes the original. Attaching the same node twice would throw
                // InvalidOperationException.
                CallbackEventReceived?.Invoke(new JsonObject
                {
                    ["code"] = 0,
                    ["data"] = notificationParameters.DeepClone(),
                    ["message"] = string.Empty,
                    ["jsonrpc"] = "2.0",
                    ["method"] = "smartshare.deviceCenter.event.devicesChanged",
                    ["params"] = notificationParameters
                }.ToJsonString());
            }
            return devices;
        }
        catch (Exception exception)
        {
            _log.Warn("GetDeviceCenterListAsync failed: " + AppLog.MaskMessage(exception.Message));
            return new List<SmartShareDevice>();
        }
    }

    /// <summary>
    /// Matches the id against IdHash using ordinal, case-sensitive comparison under the list lock.
    /// Returns null for a blank id or when there is no match.
    /// </summary>
    internal SmartShareDevice? GetKnownDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return null;
        }

        lock (_knownDevices)
        {
            return _knownDevices.FirstOrDefault(device =>
                string.Equals(device.IdHash, deviceId, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Returns a copy of the cache when it has entries, so callers can modify it freely. Otherwise
    /// it starts a refresh without waiting for it and returns an empty list at once.
    /// </summary>
    public Task<List<SmartShareDevice>> GetDeviceListAsync()
    {
        lock (_knownDevices)
        {
            if (_knownDevices.Count > 0)
            {
                // The copy is made inside the lock so the list cannot change while it is being
                // copied.
                return Task.FromResult(new List<SmartShareDevice>(_knownDevices));
            }
        }

        TriggerDeviceListRefreshAsync();
        return Task.FromResult(new List<SmartShareDevice>());
    }

    /// <summary>
    /// The response is discarded. Every exception, including cancellation, is logged and swallowed,
    /// so the returned task never faults.
    /// </summary>
    private async Task TriggerDeviceListRefreshAsync()
    {
        try
        {
            await InvokeRawAsync("smartshare.connection.getDeviceList").ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _log.Warn("GetDeviceListAsync trigger failed: " + AppLog.MaskMessage(exception.Message));
        }
    }

    /// <summary>
    /// The normal path also unregisters the host callback, which can block for up to 2 s; the
    /// private overload with false skips that step for a fast shutdown.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }

    private void Dispose(bool unregisterCallback)
    {
        // A second call returns here, so disposal runs once per instance when calls are
        // sequential.
        if (disposed)
        {
            return;
        }

        if (unregisterCallback)
        {
            // Must run before _pool.Dispose below, because the unregister request is sent through
            // the pool.
            TryUnregisterCallbackOnExit();
        }
        else
        {
            _log.Info("Dispose: skip callback unregister for fast app shutdown");
        }

        StopCallbackBridge();
        connected = false;
        // The lifecycle token is cancelled before the reconcile signal is released, so anything
        // resumed by Release already sees the cancelled token.
        _hostLifecycleCts.Cancel();
        _globalReconcileSignal.Release();
        _pool.Dispose();
        disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// RPC exceptions propagate to the caller. A response that PinnedDevicesProtocol cannot parse
    /// yields null, with a warning in the log; a success is logged as a masked summary.
    /// </summary>
    internal async Task<PinnedDevicesSnapshot?> GetPinnedDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        string response = await InvokeRawAsync(
            "smartshare.devicepin.getPinnedDevices",
            null,
            cancellationToken).ConfigureAwait(false);
        PinnedDevicesSnapshot? snapshot = PinnedDevicesProtocol.Parse(response);
        if (snapshot is null)
        {
            _log.Warn("devicepin.getPinnedDevices parsed: failed");
        }
        else
        {
            _log.Info("devicepin.getPinnedDevices parsed: " +
                DescribePinnedSnapshot(snapshot));
        }
        return snapshot;
    }
}
