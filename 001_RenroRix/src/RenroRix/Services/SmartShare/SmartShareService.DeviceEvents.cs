using System.Text.Json;

namespace RenroRix.Services.SmartShare;

public sealed partial class SmartShareService
{
    private List<SmartShareDevice> ParseDeviceList(JsonElement devicesArray)
    {
        List<SmartShareDevice> devices = new();
        if (devicesArray.ValueKind != JsonValueKind.Array)
            return devices;

        foreach (JsonElement item in devicesArray.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            try
            {
                SmartShareDevice device = ParseDevice(item);
                if (!string.IsNullOrWhiteSpace(device.IdHash))
                    devices.Add(device);
            }
            catch (Exception ex)
            {
                _log.Warn("ParseDeviceList skipped one device: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            }
        }

        return devices;
    }

    private void HandleEarphoneEvent(string method, JsonElement parameters)
    {
        string eventName = method["smartshare.earphone.event.".Length..];
        int localId = ReadInt32(parameters, "localId");
        uint popupId = ReadUInt32(parameters, "id");
        switch (eventName)
        {
            case "popup":
                EarphonePopupReceived?.Invoke(
                    popupId,
                    ReadString(parameters, "name"),
                    ReadString(parameters, "connectState"),
                    ReadBoolean(parameters, "sameAccountDevice"),
                    ReadString(parameters, "picPath"));
                break;
            case "popupNameChanged":
                EarphonePopupNameChanged?.Invoke(popupId, ReadString(parameters, "name"));
                break;
            case "popupConnectStateChanged":
                EarphonePopupConnectStateChanged?.Invoke(popupId, ReadString(parameters, "connectState"));
                break;
            case "popupSameAccountChanged":
                EarphonePopupSameAccountChanged?.Invoke(popupId, ReadBoolean(parameters, "sameAccountDevice"));
                break;
            case "popupDevicePicChanged":
                EarphonePopupDevicePicChanged?.Invoke(popupId, ReadString(parameters, "picPath"));
                break;
            case "popupClose":
                EarphonePopupClose?.Invoke(popupId);
                break;
            case "connectState":
                EarphoneConnectStateChanged?.Invoke(
                    localId, ReadInt32(parameters, "state"), ReadInt32(parameters, "errorCode"));
                break;
            case "mmaStatus":
                EarphoneMmaStatusChanged?.Invoke(localId, ReadInt32(parameters, "status"));
                break;
            case "deviceAdded":
                if (parameters.TryGetProperty("device", out JsonElement device))
                    EarphoneDeviceAdded?.Invoke(device.Clone());
                break;
            case "deviceRemoved":
                EarphoneDeviceRemoved?.Invoke(localId);
                break;
            case "nameChanged":
                EarphoneNameChanged?.Invoke(localId, ReadString(parameters, "name"));
                break;
            case "sameAccountChanged":
                EarphoneSameAccountChanged?.Invoke(localId, ReadBoolean(parameters, "sameAccountDevice"));
                break;
            case "noiseModeChanged":
                EarphoneNoiseMode? mode = SmartShareProtocol.ParseEarphoneNoiseMode(ReadString(parameters, "mode"));
                if (mode is not null)
                    EarphoneNoiseModeChanged?.Invoke(localId, mode.Value);
                break;
            case "wearError":
                EarphoneWearErrorOccurred?.Invoke(localId, ReadString(parameters, "errorCode"));
                break;
            default:
                _log.Debug("earphone event (unhandled): " + eventName);
                return;
        }

        _log.Info($"earphone.{eventName}: localId={localId}, id={popupId}");
    }

    private void HandleDeviceInfoEvent(string method, JsonElement parameters)
    {
        string eventName = method["smartshare.deviceInfo.event.".Length..];
        string deviceId = ReadDeviceId(parameters);
        switch (eventName)
        {
            case "batteryLevel":
                PhoneBatteryLevelChanged?.Invoke(
                    deviceId, ReadInt32(parameters, "batteryLevel"), ReadBoolean(parameters, "isCharging"));
                break;
            case "batteryLevelUpdateRequest":
                DeviceBatteryLevelUpdateRequested?.Invoke();
                break;
            case "nfcUsageVisibility":
                DeviceNfcUsageVisibilityChanged?.Invoke(deviceId, ReadBoolean(parameters, "show"));
                break;
            case "metadata":
                DeviceMetadataUpdated?.Invoke(
                    deviceId, ReadString(parameters, "modelName"), ReadString(parameters, "deviceName"));
                break;
            case "modelImage":
                DeviceModelImageChanged?.Invoke(deviceId, ReadString(parameters, "imagePath"));
                break;
            case "lockState":
                PhoneLockStateChanged?.Invoke(deviceId, ReadBoolean(parameters, "locked"));
                break;
            case "nameUpdate":
                PhoneNameUpdated?.Invoke(deviceId, ReadString(parameters, "deviceName"));
                break;
            case "activeApp":
                ActiveAppUpdated?.Invoke(
                    deviceId,
                    ReadString(parameters, "appName"),
                    ReadString(parameters, "packageName"),
                    ReadString(parameters, "icon"),
                    ReadString(parameters, "activity"),
                    ReadInt32(parameters, "taskId"));
                break;
            default:
                _log.Debug("deviceInfo event (unhandled): " + eventName);
                return;
        }

        _log.Info($"deviceInfo.{eventName}: device={MaskId(deviceId)}");
    }

    private void HandleDeviceRingEvent(string method, JsonElement parameters)
    {
        string eventName = method["smartshare.deviceRing.event.".Length..];
        string deviceId = ReadDeviceId(parameters);
        switch (eventName)
        {
            case "supportRing":
                DeviceSupportRingChanged?.Invoke(
                    deviceId, ReadBoolean(parameters, "deviceSupportRing"), ReadBoolean(parameters, "pcSupportRing"));
                break;
            case "ringStatus":
                DeviceRingRuntimeState state = SmartShareProtocol.ParseDeviceRingState(ReadInt32(parameters, "status"));
                if (!string.IsNullOrWhiteSpace(deviceId))
                    _deviceRingStates[deviceId] = state;
                DeviceRingStatusChanged?.Invoke(deviceId, state);
                break;
            case "ringError":
                DeviceRingErrorOccurred?.Invoke(deviceId, ReadInt32(parameters, "method"), ReadInt32(parameters, "error"));
                break;
            default:
                _log.Debug("deviceRing event (unhandled): " + eventName);
                return;
        }

        _log.Info($"deviceRing.{eventName}: device={MaskId(deviceId)}");
    }
}
