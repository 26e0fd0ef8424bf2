using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

/// <summary>
/// 通话协同事件与来电通知的对应规则。
/// </summary>
internal static class TelephoneNotificationPolicy
{
    /// <summary>
    /// 事件是否属于当前显示的通话；不带设备 ID 的事件归当前通话。
    /// </summary>
    internal static bool IsCurrentCall(string? currentDeviceId, string eventDeviceId) =>
        currentDeviceId is not null
        && (string.IsNullOrEmpty(eventDeviceId) || string.Equals(currentDeviceId, eventDeviceId, StringComparison.Ordinal));

    internal static (string Title, string Content)? GetExceptionText(TelephoneExceptionId exceptionId) => exceptionId switch
    {
        TelephoneExceptionId.CallTransfer => (Strings.Telephony_CallTransferTitle, Strings.Telephony_CallTransferContent),
        TelephoneExceptionId.MicDeviceTerminate => (Strings.Telephony_MicDeviceErrorTitle, Strings.Telephony_MicDeviceErrorContent),
        TelephoneExceptionId.SpeakerDeviceTerminate => (Strings.Telephony_SpeakerDeviceErrorTitle, Strings.Telephony_SpeakerDeviceErrorContent),
        TelephoneExceptionId.NetOffline => (Strings.Telephony_NetOfflineTitle, Strings.Telephony_NetOfflineContent),
        TelephoneExceptionId.DeviceBusy => (Strings.Telephony_DeviceBusyTitle, Strings.Telephony_DeviceBusyContent),
        _ => null
    };
}
