/*
 * Decides whether a task callback or a send task refers to a given transfer. Callback matching
 * requires equal positive task IDs and lets a blank callback device ID match any device. Send
 * matching requires equal, non-blank device IDs before the task IDs are compared.
 */
using System;

namespace RenroRix.Services.SmartShare;

internal static class LanviRaTransferIdentity
{
    internal static bool MatchesTaskCallback(
        string? transferDeviceId,
        int transferTaskId,
        LanviRaTaskKey callbackKey)
    {
        if (transferTaskId <= 0 ||
            callbackKey.TaskId <= 0 ||
            transferTaskId != callbackKey.TaskId)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(callbackKey.DeviceId) ||
            string.Equals(transferDeviceId, callbackKey.DeviceId, StringComparison.Ordinal);
    }

    internal static bool IsSameSendTransfer(
        string? transferDeviceId,
        int transferTaskId,
        string? currentDeviceId,
        int currentTaskId)
    {
        if (string.IsNullOrWhiteSpace(transferDeviceId) ||
            string.IsNullOrWhiteSpace(currentDeviceId) ||
            !string.Equals(transferDeviceId, currentDeviceId, StringComparison.Ordinal))
        {
            return false;
        }

        // With no current task ID yet, the transfer matches only if it has none either, e.g.
        // current 0 with transfer -1 matches, current 0 with transfer 5 does not.
        return currentTaskId > 0
            ? transferTaskId == currentTaskId
            : transferTaskId <= 0;
    }
}
