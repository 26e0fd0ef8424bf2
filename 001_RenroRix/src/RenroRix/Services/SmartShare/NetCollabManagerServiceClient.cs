namespace RenroRix.Services.SmartShare;

/// <summary>
/// A user-visible message emitted by the SmartShare business layer.
/// </summary>
public sealed record NetCollabToastMessage(NetCollabToastType Type, int? DeviceType, string? Data);

/// <summary>
/// A mirror receiver whose persistent identity changed.
/// </summary>
public sealed record MiracastDeviceIdentityChange(string OldDeviceId, string NewDeviceId);

public sealed record NetCollabStateChange(
    string DeviceId,
    NetCollabRuntimeState State,
    int ErrorCode = 0,
    string ErrorMessage = "");

public sealed record MiracastStateChange(
    string DeviceId,
    MiracastRuntimeState State,
    MiracastFailureReason FailureReason = MiracastFailureReason.Unknown,
    bool Normally = true,
    MiracastProjectionMode Mode = MiracastProjectionMode.Unknown,
    bool ConnectionPreserved = false,
    MiracastOperation Operation = MiracastOperation.None,
    bool ModeConfirmed = false);

public sealed record MiracastMonitorPositionChange(string DeviceId,
MiracastMonitorPosition Position);
