/*
 * Keeps one process-wide map from device ID to the last accepted source task key, so that a
 * receive task created later for the same device can be tied back to that source. Registration and
 * lookup both ignore keys that lack a positive task ID or a non-blank device ID.
 */
using System;
using System.Collections.Generic;

namespace RenroRix.Services.SmartShare;

internal sealed class LanviRaReceiveTaskAssociation
{
    private static readonly Lazy<LanviRaReceiveTaskAssociation> LazyInstance = new(() => new LanviRaReceiveTaskAssociation());
    private readonly Dictionary<string, LanviRaTaskKey> _associations = new(StringComparer.Ordinal);

    internal static LanviRaReceiveTaskAssociation Instance => LazyInstance.Value;

    internal void RegisterAcceptedSource(LanviRaTaskKey sourceKey)
    {
        if (!IsValid(sourceKey))
        {
            return;
        }

        // Keyed by device only, so a second accepted source from the same device replaces the
        // first.
        _associations[sourceKey.DeviceId] = sourceKey;
    }

    internal bool TryResolveCreatedTask(LanviRaTaskInfo createdTask, out LanviRaTaskKey sourceKey)
    {
        sourceKey = default;
        bool matches = createdTask.TaskType == LanviRaTaskType.Receive &&
            IsValid(createdTask.Key);
        // Lookup uses the device ID alone; the created task's own task ID only has to be valid,
        // not equal to the registered one.
        return matches && _associations.TryGetValue(createdTask.DeviceId, out sourceKey);
    }

    internal void Clear()
    {
        _associations.Clear();
    }

    internal void Remove(LanviRaTaskKey taskKey)
    {
        // Removes only when the stored key equals the given one, so removing a stale key does not
        // drop a newer registration for the same device.
        if (_associations.TryGetValue(taskKey.DeviceId, out var registered) &&
            registered == taskKey)
        {
            _associations.Remove(taskKey.DeviceId);
        }
    }

    private static bool IsValid(LanviRaTaskKey key)
    {
        return key.TaskId > 0 && !string.IsNullOrWhiteSpace(key.DeviceId);
    }
}
