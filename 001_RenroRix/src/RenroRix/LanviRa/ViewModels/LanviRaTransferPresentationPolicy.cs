/*
 * Chooses the error title for a transfer result and rebuilds its visual state from the session
 * state. The error code and visual state are paired into a LanviRaRestoredTransferPresentation.
 */
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.LanviRa.ViewModels;

// 传输结果的标题与视觉状态按错误码和会话状态统一决定。
internal static class LanviRaTransferPresentationPolicy
{
    // 301 和 302 有专用标题；其他情况使用统一失败标题。
    internal static string GetErrorTitle(int? errorCode)
    {
        // A null code, like any code other than 301 or 302, gets the shared transfer-failed title.
        return errorCode switch
        {
            301 => Strings.LanviRa_OtherBusinessBusyTitle,
            302 => Strings.LanviRa_ConnectDeviceBusyTitle,
            _ => LanviRaErrorDescription.TransferFailedTitle
        };
    }

    // 会话终态映射到设备列表的视觉状态，其余状态视为发送中。
    internal static LanviRaRestoredTransferPresentation Restore(
        int? errorCode,
        LanviRaTransferSessionState state)
    {
        // Cancelled is shown the same as Failed. Any state not listed here becomes Sending.
        var visualState = state switch
        {
            LanviRaTransferSessionState.Succeeded => LanviRaTransferVisualState.Succeeded,
            LanviRaTransferSessionState.Rejected => LanviRaTransferVisualState.Rejected,
            LanviRaTransferSessionState.Failed or
            LanviRaTransferSessionState.Cancelled => LanviRaTransferVisualState.Failed,
            _ => LanviRaTransferVisualState.Sending
        };

        // The error code is passed through unchanged, even when the state is Succeeded.
        return new LanviRaRestoredTransferPresentation(
            errorCode,
            visualState);
    }
}
