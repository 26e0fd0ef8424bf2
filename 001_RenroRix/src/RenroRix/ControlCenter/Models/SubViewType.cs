/*
 * Views the control center can switch between, from Blank and the main page to per-feature device
 * lists and panels.
 */
namespace RenroRix.ControlCenter.Models;

public enum SubViewType
{
    Blank,
    MainPage,
    MiracastDeviceList,
    LanviRaDeviceList,
    SmartshareDesktopDeviceList,
    HotSpotDeviceList,
    KeyboardMouseShareDeviceList,
    CameraDeviceList,
    DeviceCenter,
    DeviceOperationView,
    NoiseSuppression
}
