/*
 * Maps an integer pad cooperation failure code to the localized title and description shown in a
 * notification. Callers pass the code to GetPresentation and read Title and Content from the
 * returned record. Codes without a case, such as 8 through 10 or anything beyond 18, get the
 * default pair.
 */
namespace RenroRix.Notifications;

internal static class PadCooperationFailureNotificationPolicy
{
    /// <summary>
    /// Builds a new record on every call and rejects no input, so zero or negative codes also land
    /// in the default branch.
    /// </summary>
    internal static Presentation GetPresentation(int exceptionCode)
    {
        // Several codes share the cannot-connect title and differ only in description. For
        // example, code 4 gives the cannot-connect title with the check-driver description, while
        // code 6 pairs the timeout title with its own description.
        return exceptionCode switch
        {
            1 => new Presentation(
                Resources.Strings.PadCooperation_TitleCannotConnect,
                Resources.Strings.PadCooperation_DesAlreadyConnected),
            2 => new Presentation(
                Resources.Strings.PadCooperation_TitleCannotConnect,
                Resources.Strings.PadCooperation_DesOtherDeviceSwitch),
            3 => new Presentation(
                Resources.Strings.PadCooperation_TitleNeedModifySetting,
                Resources.Strings.PadCooperation_DesNeedModifySetting),
            4 => new Presentation(
                Resources.Strings.PadCooperation_TitleCannotConnect,
                Resources.Strings.PadCooperation_DesCheckDriverStatus),
            5 => new Presentation(
                Resources.Strings.PadCooperation_TitleCannotConnect,
                Resources.Strings.PadCooperation_DesPortraitNotSupport),
            6 => new Presentation(
                Resources.Strings.PadCooperation_TitleTimeout,
                Resources.Strings.PadCooperation_DesPadDropInitFailed),
            7 => new Presentation(
                Resources.Strings.PadCooperation_TitleCannotConnect,
                Resources.Strings.PadCooperation_DesP2PNotAvailable),
            11 => new Presentation(
                Resources.Strings.PadCooperation_TitleDisconnected,
                Resources.Strings.PadCooperation_DesSuspendInWork),
            12 => new Presentation(
                Resources.Strings.PadCooperation_TitleIntelGraphicsNotReady,
                Resources.Strings.PadCooperation_DesIntelGraphicsNotReady),
            13 => new Presentation(
                Resources.Strings.PadCooperation_TitleAmdGraphicsNotReady,
                Resources.Strings.PadCooperation_DesAmdGraphicsNotReady),
            14 => new Presentation(
                Resources.Strings.PadCooperation_TitleTransferFailed,
                Resources.Strings.PadCooperation_DesFolderDragged),
            15 => new Presentation(
                Resources.Strings.PadCooperation_TitleVersionNotSupported,
                Resources.Strings.PadCooperation_DesVersionNotSupported),
            16 => new Presentation(
                Resources.Strings.PadCooperation_TitleCheckNetwork,
                Resources.Strings.PadCooperation_DesNetworkChum),
            17 => new Presentation(
                Resources.Strings.PadCooperation_TitleTransferFailed,
                Resources.Strings.PadCooperation_DesDragEmptyFileList),
            18 => new Presentation(
                Resources.Strings.PadCooperation_TitleTransferInterrupted,
                Resources.Strings.PadCooperation_DesDragTransferError),
            _ => new Presentation(
                Resources.Strings.PadCooperation_TitleDefault,
                Resources.Strings.PadCooperation_DesDefault),
        };
    }

    /// <summary>
    /// An immutable pair of strings that, being a record, compares by value, so two presentations
    /// built from the same code are equal.
    /// </summary>
    internal sealed record Presentation(string Title, string Content);
}
