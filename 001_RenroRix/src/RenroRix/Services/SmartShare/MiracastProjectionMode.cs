/*
 * Projection modes; Extend is 1 and Window is 2, which is not the order in MiracastModeType.
 */
namespace RenroRix.Services.SmartShare;

public enum MiracastProjectionMode
{
    Unknown = -1,
    Clone = 0,
    Extend = 1,
    Window = 2
}
