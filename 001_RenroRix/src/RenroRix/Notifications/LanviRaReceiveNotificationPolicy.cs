/*
 * Stateless rules for the success notification of LanviRa receive tasks: whether one may be shown,
 * whether a task's state qualifies, and which notifications already shown to close when a new task
 * starts.
 */
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

internal static class LanviRaReceiveNotificationPolicy
{
    internal static bool ShouldShowSucceeded(bool succeededNotificationShown)
    {
        return !succeededNotificationShown;
    }

    internal static bool CanShowSucceededFromState(LanviRaTaskInfo task)
    {
        // Only receive tasks with more than one file and a non-blank ReceiveDirectory qualify; a
        // single-file receive returns false.
        return task.TaskType == LanviRaTaskType.Receive &&
               task.FileCount > 1 &&
               !string.IsNullOrWhiteSpace(task.ReceiveDirectory);
    }

    internal static bool ShouldCloseSucceededNotification(
        LanviRaTaskKey existingTaskKey,
        bool succeededNotificationShown,
        LanviRaTaskKey newTaskKey)
    {
        // A shown notification is closed for any other task key, while the new task's own
        // notification stays.
        return succeededNotificationShown &&
               existingTaskKey != newTaskKey;
    }

    internal static IReadOnlyList<LanviRaTaskKey> SelectSucceededTaskKeysForNewTask(
        IEnumerable<(LanviRaTaskKey TaskKey, bool Shown)> tasks,
        LanviRaTaskKey newTaskKey)
    {
        ArgumentNullException.ThrowIfNull(tasks);

        // ToArray runs the filter once and returns a snapshot that later changes to tasks do not
        // affect.
        return tasks
            .Where(task => ShouldCloseSucceededNotification(task.TaskKey, task.Shown, newTaskKey))
            .Select(task => task.TaskKey)
            .ToArray();
    }
}
