/*
 * LanviRa task states; Unknown is -1, so the default 0 is WaitInQueue, and Done is 12.
 */
namespace RenroRix.Services.SmartShare;

public enum LanviRaTaskState
{
    Unknown = -1,
    WaitInQueue = 0,
    CreatingAccessPoint = 1,
    WaitReceive = 2,
    Connecting = 3,
    FileReceiving = 4,
    FileSending = 5,
    Failed = 6,
    Timeout = 7,
    Cancelled = 8,
    ConnectDeviceCancelled = 9,
    Aborted = 10,
    Rejected = 11,
    Done = 12
}
