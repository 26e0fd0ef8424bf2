using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

/// <summary>
/// NC 连接请求与 toast 的文案规则。
/// </summary>
internal static class NetCollabNotificationPolicy
{
    /// <summary>车机（3）按车机连接，其余按手机连接。</summary>
    internal static NetCollabPopupDeviceType GetPopupDeviceType(int? deviceType) =>
        deviceType == (int)NetCollabPopupDeviceType.Car ? NetCollabPopupDeviceType.Car : NetCollabPopupDeviceType.Phone;

    internal static string GetConnectContent(NetCollabPopupDeviceType deviceType) =>
        deviceType == NetCollabPopupDeviceType.Phone ? Strings.NetCollab_PhoneConnectContent : Strings.NetCollab_ConnectContent;

    internal static (string Title, string Content)? GetToastText(NetCollabToastMessage message) => message.Type switch
    {
        NetCollabToastType.AdviseSwitchToPhoneHotspot => (Strings.NetCollab_AdviseSwitchTitle, Strings.NetCollab_AdviseSwitchContent),
        NetCollabToastType.SetAutoConnectCar => (Strings.NetCollab_ConnectTitle, Strings.NetCollab_AutoConnectCarContent),
        NetCollabToastType.DeviceBusy => (Strings.NetCollab_ConnectTitle, Strings.NetCollab_DeviceBusy),
        NetCollabToastType.BluetoothConnectTimeout or NetCollabToastType.ConnectFailed => (Strings.NetCollab_ConnectTitle, Strings.NetCollab_ConnectFailed),
        NetCollabToastType.ConnectSucceeded => (Strings.NetCollab_ConnectTitle, Strings.NetCollab_ConnectSuccess),
        _ => null
    };
}
