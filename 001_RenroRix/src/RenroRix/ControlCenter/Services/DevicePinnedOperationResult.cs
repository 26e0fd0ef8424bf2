/*
 * Reports one pin-state change attempt: success, failure stage, rollback result, replaced ids, and
 * separate operation, rollback and refresh errors.
 */
namespace RenroRix.ControlCenter.Services;

internal sealed record DevicePinnedOperationResult(
    bool Succeeded,
    string TargetDeviceId,
    bool DesiredPinned,
    IReadOnlyList<string> ReplacedDeviceIds,
    DevicePinnedFailureStage FailureStage,
    bool RollbackSucceeded,
    Exception? Error,
    Exception? RollbackError,
    Exception? RefreshError);
