/*
 * Pad cooperation runtime states, from Unknown as 0 through Failed as 7.
 */
namespace RenroRix.Services.SmartShare;

public enum PadCooperationRuntimeState
{
    Unknown = 0,
    Connecting = 1,
    CloneOpened = 2,
    ExtendOpened = 3,
    PositionChanged = 4,
    Closed = 5,
    AvailabilityChanged = 6,
    Failed = 7
}
