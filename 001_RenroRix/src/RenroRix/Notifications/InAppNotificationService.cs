/*
 * Declares the in-app notification kinds and the states of a telephone notification.
 * NotificationType starts at 0 with Common and each following member takes the next integer, so
 * inserting a member shifts the values of those after it.
 */
using System.Windows;
using RenroRix.ControlCenter.Services;

namespace RenroRix.Notifications;

public enum NotificationType
{
    Common = 0,
    Progress,
    Phone,
    Earphone,
    EarphonePop,
    Install,
    Driver,
    DiskSpaceLow,
    PowerSave,
    PowerSaveOpened,
    FirstPowerSave,
    LowPower,
    ClipboardGuide,
    ClipboardSync,
    NetCollabConnect,
    BratelixPcHostPopup,
    Prompt,
    IotModuleTip,
    BatteryNotOriginal,
    AudioShare,
    AppUpdate,
    Info
}

public enum TelephoneNotificationStatus
{
    Ringing,
    Answered,
    Silenced
}
