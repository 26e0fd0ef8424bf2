/*
 * NetCollab toast kinds, numbered 0 to 5; the default 0 is BluetoothConnectTimeout.
 */
namespace RenroRix.Services.SmartShare;

public enum NetCollabToastType
{
    BluetoothConnectTimeout = 0,
    AdviseSwitchToPhoneHotspot = 1,
    SetAutoConnectCar = 2,
    DeviceBusy = 3,
    ConnectFailed = 4,
    ConnectSucceeded = 5
}
