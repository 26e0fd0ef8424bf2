/*
 * Targets a local action can address, numbered explicitly from 0 to 5.
 */
namespace RenroRix.Services;

internal enum LocalActionTarget
{
    DeviceCenter = 0,
    Miracast = 1,
    LanviRa = 2,
    SmartShareDesktop = 3,
    HotSpot = 4,
    KeyboardMouseShare = 5
}
