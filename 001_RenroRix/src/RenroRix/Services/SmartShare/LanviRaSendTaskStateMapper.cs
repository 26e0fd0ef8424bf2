/*
 * Turns the final state of a send task into what the UI shows when it ends: a terminal kind, a
 * localized status text and whether the transfer record should be removed. Two small predicates
 * decide when a record may be removed and when a failure display should be refreshed.
 */
using RenroRix.Resources;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// Result of TryMapTerminalState; RemoveTransferRecord defaults to false and is set only for a
/// Cancelled state whose cancellation the caller reports as requested.
/// </summary>
internal readonly record struct LanviRaSendTerminalState(
    LanviRaSendTerminalKind Kind,
    string StatusText,
    bool RemoveTransferRecord = false);

internal static class LanviRaSendTaskStateMapper
{
    internal static bool CanRemoveRecord(bool canCancel, bool isTerminal)
    {
        // A record can be removed only once the task has ended and can no longer be cancelled.
        return !canCancel && isTerminal;
    }

    internal static bool ShouldUpdateFailurePresentation(
        bool isCurrentTransfer,
        bool matchesPendingFailure)
    {
        return isCurrentTransfer || matchesPendingFailure;
    }

    internal static bool TryMapTerminalState(
        LanviRaTaskState taskState,
        bool cancelRequested,
        out LanviRaSendTerminalState terminalState)
    {
        // Non-terminal states get default, whose StatusText is null and whose Kind is the enum's
        // zero value, so callers must check the return value before using terminalState.
        terminalState = taskState switch
        {
            LanviRaTaskState.Cancelled => new LanviRaSendTerminalState(
                LanviRaSendTerminalKind.Cancelled,
                Strings.LanviRa_TransferCancelled,
                cancelRequested),
            LanviRaTaskState.ConnectDeviceCancelled or LanviRaTaskState.Rejected => new LanviRaSendTerminalState(
                LanviRaSendTerminalKind.Rejected,
                Strings.LanviRa_PeerCancelledReceive),
            LanviRaTaskState.Timeout => new LanviRaSendTerminalState(
                LanviRaSendTerminalKind.Failed,
                LanviRaErrorDescription.ConnectionTimeout),
            LanviRaTaskState.Aborted => new LanviRaSendTerminalState(
                LanviRaSendTerminalKind.Failed,
                Strings.LanviRa_TransferAborted),
            LanviRaTaskState.Failed => new LanviRaSendTerminalState(
                LanviRaSendTerminalKind.Failed,
                LanviRaErrorDescription.TransferFailed),
            _ => default
        };

        // This list must name exactly the states handled by the switch above; otherwise a state
        // would return true with a default result, or false with a filled one.
        return taskState is LanviRaTaskState.Cancelled
            or LanviRaTaskState.ConnectDeviceCancelled
            or LanviRaTaskState.Rejected
            or LanviRaTaskState.Timeout
            or LanviRaTaskState.Aborted
            or LanviRaTaskState.Failed;
    }
}
