/*
 * Keeps one shared list of device models and merges incoming device reports into it by Id. The
 * list is an ObservableCollection, so adds and removes raise change notifications. Pinned flags
 * are never copied straight from incoming data: adds, updates, snapshot applies and account
 * changes all resolve them through the pinned-state store. Bulk pin changes run while a flag,
 * exposed as IsApplyingPinnedStates, is set. ReplaceDevices removes entries a snapshot no longer
 * reports, then upserts the rest. In mock mode, set from an environment variable, the list is
 * seeded once and ReplaceDevices does nothing, while the targeted update methods still act on the
 * seeded devices.
 */
using System.Collections.ObjectModel;
using RenroRix.ControlCenter.Models;
using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.Services;

public class DeviceService
{
    private static readonly AppLogger Log = AppLog.For<DeviceService>();
    /// <summary>
    /// Sole instance, since the constructor is private; every caller shares the same Devices list
    /// and pinned store.
    /// </summary>
    public static readonly DeviceService Instance = new();
    /// <summary>
    /// Saved and restored by RunWithPinnedStateNotificationsSuppressed, so nested calls keep it
    /// true until the outermost call returns.
    /// </summary>
    private bool _applyingPinnedStates;
    public ObservableCollection<DeviceModel> Devices { get; } = [];

    /// <summary>
    /// Fixed at construction; changing the environment variable later has no effect on a running
    /// instance.
    /// </summary>
    public bool IsMockMode { get; }

    internal bool IsApplyingPinnedStates => _applyingPinnedStates;

    /// <summary>
    /// Its answer overrides incoming IsPinned values in UpsertDevice and drives every device's flag
    /// in ApplyPinnedDeviceStates.
    /// </summary>
    private readonly PinnedDeviceStateStore _pinnedDeviceState = new();

    private DeviceService()
    {
        // Mock devices are added here, before any real report can arrive.
        IsMockMode = DeviceMockDataProvider.IsEnabled(
            Environment.GetEnvironmentVariable(DeviceMockDataProvider.EnvironmentVariableName));
        if (IsMockMode)
        {
            foreach (var device in DeviceMockDataProvider.CreateDevices())
            {
                Devices.Add(device);
            }

            Log.Info($"Device mock mode enabled: devices={Devices.Count}");
        }
    }

    /// <summary>
    /// A known Id updates the existing object in place, so references held elsewhere stay valid; an
    /// unknown Id adds the incoming object itself. With duplicate Ids in the list, only the first
    /// match is updated.
    /// </summary>
    public void UpsertDevice(DeviceModel device)
    {
        var existing = Devices.FirstOrDefault(d => d.Id == device.Id);
        if (existing != null)
        {
            existing.Name = device.Name;
            existing.Source = device.Source;
            existing.ConnectState = device.ConnectState;
            existing.StatusText = device.StatusText;
            // An icon already set is kept, even if the incoming report carries a different one.
            if (existing.Icon == null) existing.Icon = device.Icon;
            existing.IsConnected = device.IsConnected;
            existing.SynergyStateText = device.SynergyStateText;
            existing.HasSynergyState = device.HasSynergyState;
            existing.IsRecently = device.IsRecently;

            // The incoming flag goes to the store, and the store's result wins; a mismatch is
            // logged with masked values.
            var reconciledPinned = _pinnedDeviceState.Resolve(device.Id, device.IsPinned);
            if (reconciledPinned != device.IsPinned)
            {
                Log.Info(
                    "Device pinned state reconciled during upsert: " +
                    $"device={AppLog.MaskDeviceId(device.Id)}, " +
                    $"incomingPinned={device.IsPinned}, resolvedPinned={reconciledPinned}, " +
                    $"source={AppLog.MaskMessage(device.Source)}");
            }

            existing.IsPinned = reconciledPinned;
            // Battery fields change only when the report carries a battery snapshot, so a report
            // without one keeps the last known values.
            if (device.HasBatteryStateSnapshot)
            {
                existing.HasBatteryStateSnapshot = true;
                existing.BatteryPercent = device.BatteryPercent;
                existing.IsCharging = device.IsCharging;
            }
            existing.Features = device.Features;
            // A LocalId of zero or less is treated as absent and leaves the stored value alone.
            if (device.LocalId > 0) existing.LocalId = device.LocalId;

            // Both snapshot flags feed the merge policy, and its result is written back as a pair
            // so the flag and the mode stay consistent.
            var mergedMode = MiracastModeSnapshotPolicy.Merge(
                existing.HasMiracastModeSnapshot,
                existing.LastMiracastMode,
                device.HasMiracastModeSnapshot,
                device.LastMiracastMode);
            existing.HasMiracastModeSnapshot = mergedMode.HasSnapshot;
            existing.LastMiracastMode = mergedMode.Mode;

            // Earphone details are copied only for earphone devices whose report includes an
            // earphone snapshot.
            if (device.DeviceType == DeviceType.Earphone && device.HasEarphoneStateSnapshot)
            {
                existing.HasEarphoneStateSnapshot = true;
                existing.LeftBatteryPercent = device.LeftBatteryPercent;
                existing.RightBatteryPercent = device.RightBatteryPercent;
                existing.BoxBatteryPercent = device.BoxBatteryPercent;
                existing.NoiseCancelMode = device.NoiseCancelMode;
            }
            // An active synergy stage survives a report whose stage is None. If the existing stage
            // is None, or the incoming one is not None, the incoming stage replaces it.
            var existingHasSynergy = existing.CurDeviceSynergyStage.State != DeviceSynergyState.None;
            var incomingHasSynergy = device.CurDeviceSynergyStage.State != DeviceSynergyState.None;
            if (!existingHasSynergy || incomingHasSynergy)
            {
                existing.CurDeviceSynergyStage.ReplaceFrom(device.CurDeviceSynergyStage);
            }
            // Called on every update, since the stage and the synergy text fields may have changed
            // above.
            existing.RefreshSynergyVisualProperties();
        }
        else
        {
            var reconciledPinned = _pinnedDeviceState.Resolve(device.Id, device.IsPinned);
            if (reconciledPinned != device.IsPinned)
            {
                Log.Info(
                    "Device pinned state reconciled during add: " +
                    $"device={AppLog.MaskDeviceId(device.Id)}, " +
                    $"incomingPinned={device.IsPinned}, resolvedPinned={reconciledPinned}, " +
                    $"source={AppLog.MaskMessage(device.Source)}");
            }

            device.IsPinned = reconciledPinned;
            Devices.Add(device);
        }
    }

    /// <summary>
    /// Returns true when the snapshot was applied or is already current. Returns false only for a
    /// snapshot the store rejects that is also not current. idsEquivalent is passed through to the
    /// store unchanged.
    /// </summary>
    internal bool TryApplyPinnedDevices(PinnedDevicesSnapshot snapshot, Func<string, string, bool>? idsEquivalent = null)
    {
        if (!_pinnedDeviceState.TryApply(snapshot, idsEquivalent))
        {
            if (_pinnedDeviceState.IsCurrent(snapshot))
            {
                return true;
            }

            Log.Warn(
                "ApplyPinnedDevices ignored stale snapshot: " +
                $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                $"version={snapshot.Version}");
            return false;
        }

        // Device flags are re-resolved only after the store accepts the snapshot.
        RunWithPinnedStateNotificationsSuppressed(
            () => ApplyPinnedDeviceStates(snapshot.CurrentAccountDevices));
        return true;
    }

    /// <summary>
    /// The store starts the account change and returns a generation number. Every device's flag is
    /// then re-resolved. The empty list only sets the logged snapshot count to zero.
    /// </summary>
    internal long BeginPinnedAccountChange(string? accountId)
    {
        var generation = _pinnedDeviceState.BeginAccountChange(accountId);
        RunWithPinnedStateNotificationsSuppressed(
            () => ApplyPinnedDeviceStates([]));
        Log.Info(
            "BeginPinnedAccountChange completed: " +
            $"account={(string.IsNullOrWhiteSpace(accountId) ? "none" : AppLog.MaskDeviceId(accountId))}, " +
            $"generation={generation}");
        return generation;
    }

    /// <summary>
    /// The list argument is used only for the count in the log. Each device's flag comes from the
    /// store, with false as the fallback, and only devices whose value differs are assigned.
    /// </summary>
    private void ApplyPinnedDeviceStates(
        IReadOnlyList<PinnedDeviceSnapshot> pinnedDevices)
    {
        var changedDevices = new List<string>();
        foreach (var device in Devices)
        {
            var nextPinned = _pinnedDeviceState.Resolve(device.Id, false);
            if (device.IsPinned != nextPinned)
            {
                device.IsPinned = nextPinned;
                changedDevices.Add(device.Id);
            }
        }

        Log.Info(
            "ApplyPinnedDeviceStates completed: " +
            $"snapshotCount={pinnedDevices.Count}, " +
            $"deviceCount={Devices.Count}, changedCount={changedDevices.Count}, " +
            $"changedDevices={DescribeDeviceIds(changedDevices)}");
    }

    /// <summary>
    /// The store is cleared first. Each pinned device is then unpinned directly, without asking the
    /// store.
    /// </summary>
    internal void ClearPinnedDevices()
    {
        _pinnedDeviceState.Clear();
        RunWithPinnedStateNotificationsSuppressed(() =>
        {
            var clearedDevices = new List<string>();
            foreach (var device in Devices)
            {
                if (device.IsPinned)
                {
                    device.IsPinned = false;
                    clearedDevices.Add(device.Id);
                }
            }
            Log.Info(
                "ClearPinnedDevices completed: " +
                $"deviceCount={Devices.Count}, clearedCount={clearedDevices.Count}, " +
                $"clearedDevices={DescribeDeviceIds(clearedDevices)}");
        });
    }

    /// <summary>
    /// Throws on a null action. The finally block restores the previous flag value even when the
    /// action throws.
    /// </summary>
    internal void RunWithPinnedStateNotificationsSuppressed(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var previous = _applyingPinnedStates;
        _applyingPinnedStates = true;
        try
        {
            action();
        }
        finally
        {
            _applyingPinnedStates = previous;
        }
    }

    /// <summary>
    /// Masks each Id. An empty input gives "[]", and two Ids give "[x,y]" with both masked.
    /// </summary>
    private static string DescribeDeviceIds(IEnumerable<string> deviceIds)
    {
        var maskedIds = deviceIds
            .Select(AppLog.MaskDeviceId)
            .ToArray();
        return maskedIds.Length == 0 ? "[]" : $"[{string.Join(",", maskedIds)}]";
    }

    /// <summary>
    /// Removes the first device with a matching Id and returns true, or returns false when none
    /// matches.
    /// </summary>
    public bool RemoveDevice(string id)
    {
        var existing = Devices.FirstOrDefault(d => d.Id == id);
        if (existing != null)
        {
            Devices.Remove(existing);
            return true;
        }
        return false;
    }

    /// <summary>
    /// belongsToSnapshot narrows which existing devices can be removed as stale. The default covers
    /// every device.
    /// </summary>
    public void ReplaceDevices(
        IEnumerable<DeviceModel> newDevices,
        Func<DeviceModel, bool>? belongsToSnapshot = null)
    {
        if (IsMockMode)
        {
            Log.Debug("ReplaceDevices ignored while device mock mode is enabled");
            return;
        }

        // Materialised once because the sequence is read twice: once for the Id set and once for
        // the upserts.
        var devicesToApply = newDevices.ToList();
        var receivedIds = new HashSet<string>(devicesToApply.Select(d => d.Id));
        belongsToSnapshot ??= _ => true;
        var staleIds = DeviceSnapshotReconciler.SelectIdsToRemove(
            Devices,
            receivedIds,
            device => device.Id,
            belongsToSnapshot);
        // Iterating backwards means RemoveAt never shifts an index that has not been visited yet.
        for (var i = Devices.Count - 1; i >= 0; i--)
        {
            if (staleIds.Contains(Devices[i].Id))
                Devices.RemoveAt(i);
        }
        // Upserting after the removals means kept devices are updated in place and pin flags pass
        // through the store.
        foreach (var device in devicesToApply) UpsertDevice(device);
    }

    public void UpdateDeviceNfcUsage(string id, bool show)
    {
        var existingDevice = Devices.FirstOrDefault(d => d.Id == id);
        if (existingDevice == null)
        {
            Log.Debug($"UpdateDeviceNfcUsage ignored: device not found, id={AppLog.MaskDeviceId(id)}, show={show}");
            return;
        }
        existingDevice.ShowNfcIcon = show;
    }

    public void UpdateDeviceMetadata(string id, string? modelName, string? deviceName)
    {
        var existingDevice = Devices.FirstOrDefault(d => d.Id == id);
        if (existingDevice == null)
        {
            Log.Debug($"UpdateDeviceMetadata ignored: device not found, id={AppLog.MaskDeviceId(id)}");
            return;
        }

        // A null or empty name leaves the current name; modelName is only logged.
        if (!string.IsNullOrEmpty(deviceName))
        {
            existingDevice.Name = deviceName;
        }

        Log.Debug($"UpdateDeviceMetadata: {AppLog.MaskDeviceId(id)}, " +
                  $"modelName={AppLog.MaskMessage(modelName)}, name={AppLog.MaskMessage(deviceName)}");
    }

    public void UpdatePhoneLockState(string id, bool locked)
    {
        var existingDevice = Devices.FirstOrDefault(d => d.Id == id);
        if (existingDevice == null)
        {
            Log.Debug($"UpdatePhoneLockState ignored: device not found, id={AppLog.MaskDeviceId(id)}");
            return;
        }
        existingDevice.IsPhoneLocked = locked;
    }

    public void UpdateDeviceFeature(string id, DeviceFeatureType feature, bool available)
    {
        var existingDevice = Devices.FirstOrDefault(d => d.Id == id);
        if (existingDevice == null)
        {
            Log.Debug($"UpdateDeviceFeature ignored: device not found, id={AppLog.MaskDeviceId(id)}, feature={feature}, available={available}");
            return;
        }

        // Sets or clears only the given flag bits. For example, Features A|B with feature B and
        // available false becomes A.
        existingDevice.Features = available
            ? existingDevice.Features | feature
            : existingDevice.Features & ~feature;
    }

    // ── 协同引擎状态更新API ──

    public void UpdateDeviceSynergyState(string id, DeviceSynergyState state, bool opened)
    {
        // true maps to OpenState, and false maps to InActive.
        UpdateDeviceSynergyState(id, state, opened ? DeviceSubWorkState.OpenState : DeviceSubWorkState.InActive);
    }

    public void UpdateDeviceSynergyState(string id, DeviceSynergyState state, DeviceSubWorkState subState)
    {
        var device = Devices.FirstOrDefault(d => d.Id == id);
        // An unknown Id is ignored without a log entry, unlike the metadata and feature updates.
        if (device == null) return;

        device.CurDeviceSynergyStage.SetSubWorkState(state, subState);
        device.RefreshSynergyVisualProperties();
    }

    /// <summary>
    /// Each listed state is cleared in turn; an empty params array only refreshes the visuals.
    /// </summary>
    public void ClearDeviceSynergyStates(string id, params DeviceSynergyState[] states)
    {
        var device = Devices.FirstOrDefault(d => d.Id == id);
        if (device == null) return;

        foreach (var state in states)
        {
            device.CurDeviceSynergyStage.ClearState(state);
        }

        device.RefreshSynergyVisualProperties();
    }

    public void ClearAllDeviceSynergyStates(string id)
    {
        var device = Devices.FirstOrDefault(d => d.Id == id);
        if (device == null) return;

        // Resets the stage State and empties its sub-work states directly, rather than clearing
        // them one state at a time.
        device.CurDeviceSynergyStage.State = DeviceSynergyState.None;
        device.CurDeviceSynergyStage.SubWorkStates.Clear();
        device.RefreshSynergyVisualProperties();
    }
}
