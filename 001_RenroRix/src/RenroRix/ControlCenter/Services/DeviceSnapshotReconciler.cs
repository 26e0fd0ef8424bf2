/*
 * Returns the ids of existing items that the predicate marks as part of the snapshot but that are
 * missing from the incoming ids.
 */
namespace RenroRix.ControlCenter.Services;

internal static class DeviceSnapshotReconciler
{
    internal static IReadOnlySet<string> SelectIdsToRemove<T>(
        IEnumerable<T> existingItems,
        IEnumerable<string> incomingIds,
        Func<T, string> getId,
        Func<T, bool> belongsToSnapshot)
    {
        ArgumentNullException.ThrowIfNull(existingItems);
        ArgumentNullException.ThrowIfNull(incomingIds);
        ArgumentNullException.ThrowIfNull(getId);
        ArgumentNullException.ThrowIfNull(belongsToSnapshot);

        // Ordinal matching is case-sensitive, so an existing "B" is returned even when "b"
        // arrives; duplicate ids appear once in the result.
        var incomingIdSet = new HashSet<string>(incomingIds, StringComparer.Ordinal);
        return existingItems
            .Where(belongsToSnapshot)
            .Select(getId)
            .Where(id => !incomingIdSet.Contains(id))
            .ToHashSet(StringComparer.Ordinal);
    }
}
