/*
 * Clipboard sync outcomes; Success is 0, and None is the last value, 7, not zero.
 */
namespace RenroRix.Services.SmartShare;

public enum ClipboardSyncErrorType
{
    Success = 0,
    Failed = 1,
    Timeout = 2,
    Cancel = 3,
    FileNotExist = 4,
    RemoteDeviceWifiOff = 5,
    RemoteDeviceApiInUse = 6,
    None = 7
}
