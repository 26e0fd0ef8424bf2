/*
 * Flags for device features, one bit each, with All setting the low sixteen bits.
 */
namespace RenroRix.ControlCenter.Models;

[Flags]
public enum DeviceFeatureType
{
    None = 0,
    BatteryLevel = 1 << 0,
    RingDevice = 1 << 1,
    Hotspot = 1 << 2,
    Mirror = 1 << 3,
    PadShare = 1 << 4,
    PadMirror = 1 << 5,
    All = 0xFFFF
}
