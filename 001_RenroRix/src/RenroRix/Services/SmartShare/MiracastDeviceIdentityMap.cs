/*
 * Keeps groups of device IDs that stand for the same device. Each group is one HashSet, and the
 * dictionary entry of every member points to that same instance, so looking up any member finds
 * the whole group. RegisterAlias joins two IDs and merges their groups when both already belong to
 * one. AreEquivalent and GetEquivalentIds read the groups, and Clear drops them all. Every method
 * takes the same lock, and IDs are compared by case-sensitive ordinal rules.
 */
namespace RenroRix.Services.SmartShare;

/// <summary>
/// 记录 xp2p 登录账号不一致时返回的旧设备 ID 与当前登录账号下的设备 ID 的等价关系。
/// </summary>
internal sealed class MiracastDeviceIdentityMap
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// Maps each known ID to its group; all members of a group point at the same set instance, and
    /// the reference check and the merge below rely on that.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _aliasSets = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns true only when the call changed the grouping; blank IDs, identical IDs and IDs
    /// already in one group return false.
    /// </summary>
    internal bool RegisterAlias(string oldDeviceId, string newDeviceId)
    {
        if (string.IsNullOrWhiteSpace(oldDeviceId)
            || string.IsNullOrWhiteSpace(newDeviceId)
            || string.Equals(oldDeviceId, newDeviceId, StringComparison.Ordinal))
        {
            return false;
        }

        lock (_syncRoot)
        {
            _aliasSets.TryGetValue(oldDeviceId, out var oldSet);
            _aliasSets.TryGetValue(newDeviceId, out var newSet);

            // Both IDs already map to the same set instance, so they are already equivalent and
            // nothing changes.
            if (oldSet is not null && ReferenceEquals(oldSet, newSet))
            {
                return false;
            }

            if (oldSet is null && newSet is null)
            {
                var createdSet = new HashSet<string>(StringComparer.Ordinal) { oldDeviceId, newDeviceId };
                _aliasSets[oldDeviceId] = createdSet;
                _aliasSets[newDeviceId] = createdSet;
                return true;
            }

            if (oldSet is null)
            {
                newSet!.Add(oldDeviceId);
                _aliasSets[oldDeviceId] = newSet;
                return true;
            }

            if (newSet is null)
            {
                oldSet.Add(newDeviceId);
                _aliasSets[newDeviceId] = oldSet;
                return true;
            }

            // The smaller set is folded into the larger one. For sizes 2 and 5, the 2 IDs are
            // added to the 5-ID set and re-pointed, instead of moving 5 entries.
            if (oldSet.Count < newSet.Count)
            {
                (newSet, oldSet) = (oldSet, newSet);
            }

            // Every ID of the absorbed set is re-keyed to the surviving set, which keeps one
            // shared instance per group.
            foreach (var deviceId in newSet)
            {
                oldSet.Add(deviceId);
                _aliasSets[deviceId] = oldSet;
            }

            return true;
        }
    }

    internal bool AreEquivalent(string firstDeviceId, string secondDeviceId)
    {
        if (string.IsNullOrWhiteSpace(firstDeviceId) || string.IsNullOrWhiteSpace(secondDeviceId))
        {
            return false;
        }

        if (string.Equals(firstDeviceId, secondDeviceId, StringComparison.Ordinal))
        {
            return true;
        }

        lock (_syncRoot)
        {
            // Identical IDs were handled before the lock; an unregistered first ID is equivalent
            // to nothing else.
            return _aliasSets.TryGetValue(firstDeviceId, out var aliasSet) && aliasSet.Contains(secondDeviceId);
        }
    }

    internal IReadOnlyCollection<string> GetEquivalentIds(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return [];
        }

        lock (_syncRoot)
        {
            // The spread builds a new collection, so callers never get the shared set; an unknown
            // ID yields only itself.
            return _aliasSets.TryGetValue(deviceId, out var aliasSet)
                ? [.. aliasSet]
                : [deviceId];
        }
    }

    internal void Clear()
    {
        lock (_syncRoot)
        {
            _aliasSets.Clear();
        }
    }
}
