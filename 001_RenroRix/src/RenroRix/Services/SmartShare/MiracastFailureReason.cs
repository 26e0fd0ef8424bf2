/*
 * Miracast failure reasons; Unknown is -1, so the default 0 is Others, and the specific causes are
 * numbered 1 to 13.
 */
namespace RenroRix.Services.SmartShare;

public enum MiracastFailureReason
{
    Unknown = -1,
    Others = 0,
    SendPayloadError = 1,
    ConnectReject = 2,
    PhoneCallReject = 3,
    ChannelOccupied = 4,
    NoDevice = 5,
    CheckDriverStatus = 6,
    MultiMonitor = 7,
    IntelGraphicsNotReady = 8,
    AmdGraphicsNotReady = 9,
    NeedModifySetting = 10,
    NeedUpdateDriver = 11,
    RecordInitialError = 12,
    VirtualDeviceError = 13
}
