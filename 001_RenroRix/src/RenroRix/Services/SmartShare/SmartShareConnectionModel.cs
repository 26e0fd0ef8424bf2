/*
 * Immutable value-type event payloads for clipboard sync: pop-up dialogs, transfer progress and
 * request outcomes.
 */
namespace RenroRix.Services.SmartShare;

public readonly record struct ClipboardSyncPopUpDialogEventArgs(
    ClipboardSyncPopUpDialogType Type,
    string DeviceName,
    ClipboardSyncDataSource Source,
    bool TextShow);

/// <summary>
/// Lengths are long, so sizes beyond the int range fit.
/// </summary>
public readonly record struct ClipboardSyncTransferProgressEventArgs(
    long TotalLength,
    long TransferredLength,
    bool TextShow);

/// <summary>
/// Record equality compares all three fields together.
/// </summary>
public readonly record struct ClipboardSyncRequestResultEventArgs(
    int SeqId,
    string DeviceId,
    ClipboardSyncErrorType ErrorType);
