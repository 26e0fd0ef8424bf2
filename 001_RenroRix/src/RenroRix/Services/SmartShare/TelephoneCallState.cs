/*
 * Call states numbered with gaps, 0, 2, 4 and 6; odd values name no member.
 */
namespace RenroRix.Services.SmartShare;

public enum TelephoneCallState
{
    Unknown = 0,
    Ringing = 2,
    Active = 4,
    Disconnected = 6
}
