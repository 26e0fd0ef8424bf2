using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.Services;

internal sealed record PinnedDeviceListEntry<T>(PinnedDeviceSnapshot Snapshot, T? LiveDevice)
    where T : class;

internal sealed record PinnedDeviceListReconciliation<T>(
    IReadOnlyList<PinnedDeviceListEntry<T>> CommonDevices,
    IReadOnlyList<T> MyDevices)
    where T : class;

/// <summary>
/// Splits the device centre list into the pinned ("common") devices, in the pinned list's order and kept while
/// offline, and the other live devices, those in a synergy state first.
/// </summary>
internal static class PinnedDeviceListReconciler
{
    internal static PinnedDeviceListReconciliation<T> Reconcile<T>(
        IReadOnlyList<PinnedDeviceSnapshot>? pinnedDevices,
        IReadOnlyList<T> liveDevices,
        Func<T, string> idSelector,
        Func<T, bool> isPinned,
        Func<T, bool> hasSynergyState,
        Func<string, string, bool> idsEquivalent)
        where T : class
    {
        var remaining = liveDevices.ToList();
        var common = new List<PinnedDeviceListEntry<T>>();
        if (pinnedDevices is null)
        {
            // No snapshot yet: the live devices' own pinned flags decide.
            foreach (var device in liveDevices.Where(isPinned))
            {
                common.Add(new PinnedDeviceListEntry<T>(new PinnedDeviceSnapshot(idSelector(device), string.Empty), device));
                remaining.Remove(device);
            }
        }
        else
        {
            foreach (var pinned in pinnedDevices)
            {
                var live = remaining.FirstOrDefault(device => idsEquivalent(idSelector(device), pinned.DeviceId));
                if (live is not null)
                {
                    remaining.Remove(live);
                }

                common.Add(new PinnedDeviceListEntry<T>(pinned, live));
            }
        }

        return new PinnedDeviceListReconciliation<T>(
            common,
            DeviceCenterDeviceSort.PrioritizeSynergyState(remaining, hasSynergyState).ToList());
    }
}
