/*
 * Keeps Miracast projection state on entries of the shared DeviceService device list and reads it
 * back as snapshots. Find matches a device by exact id first, then through SmartShareService's
 * id-equivalence check. Each Set method first clears the three TV cast synergy states, then writes
 * a new synergy state, a connection state and status text, or both. Connection and last-mode
 * updates resolve the id through Find, so an equivalent id still reaches the stored device.
 */
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Services.SmartShare;

namespace RenroRix.Services.Miracast;

internal sealed class DeviceServiceMiracastDeviceStore : IMiracastDeviceStore
{
    public MiracastDeviceSnapshot? Find(string deviceId)
    {
        // The exact match is tried first, so an entry with the identical id wins over any entry
        // that is only equivalent.
        var device = DeviceService.Instance.Devices.FirstOrDefault(item => item.Id == deviceId)
                     ?? DeviceService.Instance.Devices.FirstOrDefault(item =>
                         SmartShareService.Instance.AreMiracastDeviceIdsEquivalent(item.Id, deviceId));
        if (device is null)
        {
            return null;
        }

        return new MiracastDeviceSnapshot(
            device.Id,
            MiracastStateResolver.ToProjectionMode(device.CurDeviceSynergyStage.State),
            device.ConnectState == DeviceConnectState.Connected,
            MiracastStateResolver.ResolveSubWorkState(device.CurDeviceSynergyStage) == DeviceSubWorkState.Opened);
    }

    public void SetOpening(string deviceId, MiracastProjectionMode mode)
    {
        // Clearing before the update leaves at most the one cast state written next.
        ClearStates(deviceId);
        UpdateSynergyState(deviceId, mode, DeviceSubWorkState.Opening);
        UpdateConnectionState(deviceId, DeviceConnectState.RequestConnect, Resources.Strings.DeviceCenter_Connecting);
    }

    public void SetConnected(string deviceId, MiracastProjectionMode mode, bool rememberMode = true)
    {
        ClearStates(deviceId);
        UpdateSynergyState(deviceId, mode, DeviceSubWorkState.Opened);
        UpdateConnectionState(deviceId, DeviceConnectState.Connected, string.Empty);
        // With rememberMode false, LastMiracastMode and the SmartShare memory keep their previous
        // values.
        if (rememberMode)
        {
            UpdateLastMode(deviceId, mode);
        }
    }

    public void SetError(string deviceId, string statusText)
    {
        // Errors clear the cast states but set no new synergy state, so the snapshot's sub-state
        // is no longer Opened.
        ClearStates(deviceId);
        UpdateConnectionState(deviceId, DeviceConnectState.Error, statusText);
    }

    public void SetDisconnected(string deviceId, bool error, string statusText)
    {
        ClearStates(deviceId);
        UpdateConnectionState(deviceId, error ? DeviceConnectState.Error : DeviceConnectState.Disconnected, statusText);
    }

    private static void ClearStates(string deviceId)
    {
        DeviceService.Instance.ClearDeviceSynergyStates(
            deviceId,
            DeviceSynergyState.TVCastClone,
            DeviceSynergyState.TVCastWindow,
            DeviceSynergyState.TVCastExtend);
    }

    private static void UpdateSynergyState(string deviceId, MiracastProjectionMode mode, DeviceSubWorkState subState)
    {
        var state = MiracastStateResolver.ToSynergyState(mode);
        // A mode with no synergy mapping falls back to clone, so the sub-state is still recorded.
        if (state == DeviceSynergyState.None)
        {
            state = DeviceSynergyState.TVCastClone;
        }

        DeviceService.Instance.UpdateDeviceSynergyState(deviceId, state, subState);
    }

    private void UpdateConnectionState(string deviceId, DeviceConnectState state, string statusText)
    {
        var snapshot = Find(deviceId);
        if (snapshot is null)
        {
            return;
        }

        // snapshot.DeviceId is the stored entry's own id, so this exact lookup finds the device
        // Find matched, even when deviceId was only equivalent.
        var device = DeviceService.Instance.Devices.FirstOrDefault(item => item.Id == snapshot.DeviceId);
        if (device is null)
        {
            return;
        }

        device.ConnectState = state;
        device.StatusText = statusText;
    }

    private void UpdateLastMode(string deviceId, MiracastProjectionMode mode)
    {
        // Unknown is never stored, so the last real mode survives an unknown one.
        if (mode == MiracastProjectionMode.Unknown)
        {
            return;
        }

        var snapshot = Find(deviceId);
        if (snapshot is null)
        {
            return;
        }

        var device = DeviceService.Instance.Devices.FirstOrDefault(item => item.Id == snapshot.DeviceId);
        if (device is null)
        {
            return;
        }

        device.HasMiracastModeSnapshot = true;
        device.LastMiracastMode = mode;
        SmartShareService.Instance.RememberMiracastMode(device.Id, mode);
    }
}
