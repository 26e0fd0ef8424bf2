/*
 * Maps a clipboard sync error type to a ready-made notification, or to null when the type has no
 * message. The private builder gives each of these notifications the clipboard sync type, a
 * 5-second timeout and pause-on-hover.
 */
using CommunityToolkit.Mvvm.Input;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

internal static class ClipboardSyncErrorNotificationFactory
{
    /// <summary>
    /// Unlisted error types fall through to null, and the caller then shows nothing for them.
    /// </summary>
    internal static NotificationItem? Create(ClipboardSyncErrorType errorType) => errorType switch
    {
        ClipboardSyncErrorType.FileNotExist => Create(
            Strings.ClipboardError_FileNotExistTitle,
            Strings.ClipboardError_FileNotExistContent,
            "exclamation_mark.svg"),
        ClipboardSyncErrorType.RemoteDeviceApiInUse => Create(
            Strings.ClipboardError_RemoteDeviceApiInUseTitle,
            string.Empty,
            "clipboard_warning_blue.svg"),
        _ => null
    };

    private static NotificationItem Create(string title, string content, string icon)
    {
        return new NotificationItem
        {
            Type = NotificationType.ClipboardSync,
            Title = title,
            Content = content,
            Icon = icon,
            TimeoutSeconds = 5,
            PauseOnHover = true
        };
    }
}
