/*
 * Names each popup kind; members take implicit values in declaration order, so inserting one
 * shifts the number of every later member.
 */
namespace RenroRix.Popups;

public enum PopupType
{
    BatteryLow,
    BatteryNonOriginal,
    PowerSave,
    DriverUpdate,
    ExitConfirm,
    RubbishClean,
    DiskSpaceLow,
    StartupOption,
    FeedbackSuccess,
    FeedbackFailed,
    PowerRemoved,
    CameraInfo,
    EarphonePair,
    VerifyCode,
    MiracastMode,
    MiracastWindowSelect,
    MiracastLanviRaConflict
}
