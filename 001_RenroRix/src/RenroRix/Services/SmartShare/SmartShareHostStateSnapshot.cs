/*
 * Immutable positional records with value equality: a snapshot of SmartShare host state and its
 * outcome, plus telephone events that each carry a device id.
 */
namespace RenroRix.Services.SmartShare;

/// <summary>
/// ActualEnabled is nullable, so it can be absent while DesiredEnabled always holds a value.
/// </summary>
public sealed record SmartShareHostStateSnapshot(
    SmartShareHostState State,
    bool DesiredEnabled,
    bool? ActualEnabled,
    long IntentId,
    long OperationId,
    bool Success,
    string ErrorCode,
    string Message);

public sealed record TelephoneToastShowEvent(
    string DeviceId,
    string Address,
    string DeviceName,
    bool IsAnswered);

public sealed record TelephoneActiveEvent(string DeviceId);

public sealed record TelephoneContactNameUpdateEvent(
    string DeviceId,
    string Address,
    string ContactName);

/// <summary>
/// Minutes and Seconds are unsigned, so neither can be negative.
/// </summary>
public sealed record TelephoneTimeUpdateEvent(
    string DeviceId,
    uint Minutes,
    uint Seconds);

public sealed record TelephoneToastCloseEvent(string DeviceId);

public sealed record TelephoneToastExceptionEvent(
    string DeviceId,
    TelephoneExceptionId ExceptionId);
