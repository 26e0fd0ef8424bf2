/*
 * Builds a lookup of progress snapshots keyed by device and task ID; when several snapshots share
 * a key, the last one enumerated wins.
 */
using System;
using System.Collections.Generic;

namespace RenroRix.Services.SmartShare;

internal static class LanviRaTaskProgressSnapshotIndex
{
    internal static Dictionary<(uint DeviceId, int TaskId), LanviRaTaskProgressSnapshot> Create(
        IEnumerable<LanviRaTaskProgressSnapshot> snapshots)
    {
        ArgumentNullException.ThrowIfNull(snapshots);

        var index = new Dictionary<(uint DeviceId, int TaskId), LanviRaTaskProgressSnapshot>();
        foreach (var snapshot in snapshots)
        {
            // Indexer assignment, unlike Add, overwrites a duplicate key instead of throwing.
            index[(snapshot.DeviceId, snapshot.TaskId)] = snapshot;
        }

        return index;
    }
}
