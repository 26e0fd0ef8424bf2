/*
 * Immutable records that carry per-device change notifications for Miracast projection and pad
 * cooperation, plus request and resolution pairs; they hold data only, with value equality and no
 * behavior.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using RenroRix.Services.SmartShare;

namespace RenroRix.Services.SmartShare
{
    public sealed record MiracastVerifyResultChange(string DeviceId, MiracastVerifyResult Result);

    public sealed record MiracastFirstPictureChange(string DeviceId, bool IsSwitchMode);

    public sealed record MiracastFrontendModeSync(string DeviceId, MiracastProjectionMode Mode);

    /// <summary>
    /// RequestId has the same ulong type as in the resolution record below, so a resolution can be
    /// matched to its request.
    /// </summary>
    public sealed record MiracastLanviRaProcessingRequest(
        ulong RequestId,
        bool OperationCallback,
        long ExpiresInMs);

    public sealed record MiracastLanviRaProcessingResolution(
        ulong RequestId,
        bool Confirmed,
        string Reason);

    /// <summary>
    /// Callers may pass only DeviceId and State; the other fields take the defaults shown.
    /// </summary>
    public sealed record PadCooperationStateChange(
        string DeviceId,
        PadCooperationRuntimeState State,
        PadCooperationProjectStatus ProjectStatus = PadCooperationProjectStatus.OneMonitor,
        bool IsEnabled = true,
        int ExceptionCode = 0,
        PadExtendPosition Position = PadExtendPosition.Unknown);

    /// <summary>
    /// Internal, with a long RequestId rather than ulong.
    /// </summary>
    internal sealed record PendingNetCollabConnectRequest(
        long RequestId,
        string DeviceId);
}
