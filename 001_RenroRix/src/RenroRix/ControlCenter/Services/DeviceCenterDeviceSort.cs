/*
 * Orders device sequences for a panel with multi-key sorts that tag each device with its input
 * position, so devices with equal keys keep their original order. OrderForPanel puts devices with
 * synergy state first, then pinned devices in the order of the pinned id list, then everything
 * else; FindPinnedDeviceIndex supplies each device's place in that list. The other two methods
 * only bring synergy-state devices forward, and OrderLikeLegacy also ranks by a caller-supplied
 * type order.
 */
namespace RenroRix.ControlCenter.Services;

internal static class DeviceCenterDeviceSort
{
    internal static IEnumerable<T> OrderForPanel<T>(
        IEnumerable<T> devices,
        IReadOnlyList<string>? pinnedDeviceIds,
        Func<T, bool> hasSynergyState,
        Func<T, string> deviceIdSelector,
        Func<string, string, bool>? idsEquivalent = null)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(hasSynergyState);
        ArgumentNullException.ThrowIfNull(deviceIdSelector);
        // Without a comparer, ids match only on an exact, case-sensitive ordinal comparison.
        idsEquivalent ??= static (first, second) => string.Equals(first, second, StringComparison.Ordinal);

        var pinnedIds = pinnedDeviceIds ?? Array.Empty<string>();
        return devices
            .Select((device, index) =>
            {
                var hasState = hasSynergyState(device);
                // Devices with synergy state skip the pinned lookup, so their id selector is never
                // called and they land in group 0 whatever the pinned list holds.
                var pinnedIndex = hasState
                    ? -1
                    : FindPinnedDeviceIndex(pinnedIds, deviceIdSelector(device), idsEquivalent);
                return new
                {
                    Device = device,
                    Index = index,
                    Group = hasState
                        ? 0
                        : pinnedIndex >= 0
                            ? 1
                            : 2,
                    PinnedIndex = pinnedIndex
                };
            })
            .OrderBy(static item => item.Group)
            .ThenBy(static item => item.Group == 1 ? item.PinnedIndex : int.MaxValue)
            .ThenBy(static item => item.Index)
            .Select(static item => item.Device);
    }

    internal static IEnumerable<T> PrioritizeSynergyState<T>(
        IEnumerable<T> devices,
        Func<T, bool> hasSynergyState)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(hasSynergyState);

        return devices
            .Select(static (device, index) => new
            {
                Device = device,
                Index = index
            })
            .OrderBy(item => hasSynergyState(item.Device) ? 0 : 1)
            .ThenBy(static item => item.Index)
            .Select(static item => item.Device);
    }

    private static int FindPinnedDeviceIndex(
        IReadOnlyList<string> pinnedDeviceIds,
        string? deviceId,
        Func<string, string, bool> idsEquivalent)
    {
        // A null or blank id never counts as pinned, even if the pinned list holds a blank entry.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return -1;
        }

        // The scan returns the first match, so if an id appears twice in the pinned list, its
        // earlier position decides the order.
        for (var index = 0; index < pinnedDeviceIds.Count; index++)
        {
            if (idsEquivalent(pinnedDeviceIds[index], deviceId))
            {
                return index;
            }
        }

        return -1;
    }

    internal static IEnumerable<T> OrderLikeLegacy<T>(
        IEnumerable<T> devices,
        Func<T, bool> hasSynergyState,
        Func<T, int> legacyDeviceTypeOrder)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(hasSynergyState);
        ArgumentNullException.ThrowIfNull(legacyDeviceTypeOrder);

        return devices
            .Select(static (device, index) => new
            {
                Device = device,
                Index = index
            })
            .OrderBy(item => hasSynergyState(item.Device) ? 0 : 1)
            .ThenBy(item => legacyDeviceTypeOrder(item.Device))
            .ThenBy(static item => item.Index)
            .Select(static item => item.Device);
    }
}
