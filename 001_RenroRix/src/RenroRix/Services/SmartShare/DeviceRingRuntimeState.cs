/*
 * Device ring states; Unknown is 0 here, so it is the default value.
 */
namespace RenroRix.Services.SmartShare;

public enum DeviceRingRuntimeState
{
    Unknown = 0,
    Idle = 1,
    SendingRing = 2,
    Ringing = 3,
    SendingStop = 4
}
