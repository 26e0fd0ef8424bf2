/*
 * Identifies control-center pages by fixed numeric values; DeviceListPage is an alias for
 * DeviceCenter and shares value 0.
 */
namespace RenroRix.ControlCenter.Models;

public enum PageKey
{
    DeviceCenter = 0,
    DevicePhone = 1,
    DevicePad = 2,
    DeviceTV = 3,
    DeviceEarphone = 4,
    DeviceCar = 5,
    NoiseSuppression = 6,
    EyeProtection = 7,
    PadShareEdge = 8,
    PadShareEdgeTeaching = 9,
    DeviceListPage = DeviceCenter
}
