/*
 * Which device list a cluster is for, with None for no list.
 */
namespace RenroRix.ControlCenter.Models;

public enum DeviceListClusterType
{
    None,
    ForMiracast,
    ForLanviRa,
    ForSmartshareDesktop,
    ForHotSpot,
    ForKeyboardMouseShare,
    ForCameraSynthetic
}
