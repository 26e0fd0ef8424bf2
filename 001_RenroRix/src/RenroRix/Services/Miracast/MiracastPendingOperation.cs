using RenroRix.Services.SmartShare;

namespace RenroRix.Services.Miracast;

internal sealed record MiracastPendingOperation(
    long Generation,
    string DeviceId,
    MiracastOperation Operation,
    MiracastProjectionMode TargetMode,
    MiracastProjectionMode PreviousMode);

/// <summary>
/// Outcome of matching a host callback or local failure against the pending operation.
/// A default value means no pending operation was resolved.
/// </summary>
internal readonly record struct MiracastOperationResolution(
    MiracastPendingOperation? Pending,
    string DeviceId,
    MiracastProjectionMode Mode,
    bool ReconcileFailedStop = false,
    bool Ignored = false)
{
    /// <summary>The previous projection stays up after a failed switch or stop.</summary>
    public bool ConnectionPreserved => ReconcileFailedStop;
}
