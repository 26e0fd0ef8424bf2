/*
 * Maps a pad share exception code to the localized title and body for its notification, taken from
 * the Strings resources. Codes 0 to 19 each select a specific message, and several codes share a
 * title. Codes 6 and 8 produce the same pair. Any other value, including negative numbers, falls
 * back to the normal title and description. For example, 3 gives the graphic-setting pair and 20
 * gives the normal pair.
 */
using RenroRix.Resources;

namespace RenroRix.Notifications;

internal static class PadShareFailureNotificationPolicy
{
    /// <summary>
    /// To support a new code, add an arm above the discard pattern. Unmatched codes never throw.
    /// </summary>
    internal static (string Title, string Content) GetExceptionText(int exceptionCode)
    {
        return exceptionCode switch
        {
            0 => (Strings.PadShare_TitleCannotConnect, Strings.PadShare_DesOffline),
            1 => (Strings.PadShare_TitleCannotConnect, Strings.PadShare_DesAlreadyConnect),
            2 => (Strings.PadShare_TitleSuspend, Strings.PadShare_DesOtherDeviceSwitch),
            3 => (Strings.PadShare_TitleGraphicSetting, Strings.PadShare_DesGraphicSetting),
            4 => (Strings.PadShare_TitleCannotConnect, Strings.PadShare_DesCheckDriver),
            5 => (Strings.PadShare_TitleCannotConnect, Strings.PadShare_DesPortraitNotSupport),
            6 => (Strings.PadShare_TitleTimeOut, Strings.PadShare_DesConnectTimeOut),
            7 => (Strings.PadShare_TitleCannotConnect, Strings.PadShare_DesP2PNotAvailable),
            8 => (Strings.PadShare_TitleTimeOut, Strings.PadShare_DesConnectTimeOut),
            9 => (Strings.PadShare_TitleCannotConnect, Strings.PadShare_DesLocalDriverRegFailed),
            10 => (Strings.PadShare_TitleCannotConnect, Strings.PadShare_DesRemoteDriverRegFailed),
            11 => (Strings.PadShare_TitleSuspend, Strings.PadShare_DesSuspendInWork),
            12 => (Strings.PadShare_TitleGraphicIntelNotReady, Strings.PadShare_DesGraphicIntel),
            13 => (Strings.PadShare_TitleGraphicAMDNotReady, Strings.PadShare_DesGraphicAMD),
            14 => (Strings.PadShare_TitleFileTransferFailed, Strings.PadShare_DesDragFolder),
            15 => (Strings.PadShare_TitlePadVersion, Strings.PadShare_DesPadVersion),
            16 => (Strings.PadShare_TitleCheckNetwork, Strings.PadShare_DesCheckNetwork),
            17 => (Strings.PadShare_TitleFileTransferFailed, Strings.PadShare_DesEmptyFileList),
            18 => (Strings.PadShare_TitleTransferError, Strings.PadShare_DesTransferError),
            19 => (Strings.PadShare_TitleCannotConnect, Strings.PadShare_DesRemoteControlAlreadyConnect),
            _ => (Strings.PadShare_TitleNormal, Strings.PadShare_DesNormal)
        };
    }
}
