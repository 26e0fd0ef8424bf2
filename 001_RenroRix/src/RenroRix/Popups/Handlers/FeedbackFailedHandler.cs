/*
 * Shows a timed notification that a feedback submission failed, with the feedback tag inserted
 * into localized text that has built-in fallbacks. It keeps a reference, so a repeat Show or a
 * Close replaces or removes the notification.
 */
using System;
using System.Text.Json;
using RenroRix.Notifications;
using SystemStrings = RenroRix.Resources.Strings;

namespace RenroRix.Popups.Handlers;

public sealed class FeedbackFailedHandler : IPopupHandler
{
    private static readonly AppLogger Log = AppLog.For<FeedbackFailedHandler>();

    private NotificationItem? _notification;

    public PopupType Type => PopupType.FeedbackFailed;

    public void Show(JsonElement? data)
    {
        var tag = FeedbackSuccessHandler.ReadTagStringForPopup(data) ?? string.Empty;
        // Any earlier failure notification closes first, so this handler shows at most one.
        Close();

        var notification = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = GetResource("Feedback_FailedTitle", "反馈提交失败"),
            Content = GetResource("Feedback_FailedPrefix", "您反馈的") + tag + GetResource("Feedback_FailedSuffix", "问题提交失败，请重试"),
            Icon = "pack://application:,,,/Assets/AppIcon.ico",
            TimeoutSeconds = 6
        };

        notification.OnClosed = () =>
        {
            // The identity check keeps an older notification's late OnClosed from clearing a newer
            // one.
            if (ReferenceEquals(_notification, notification))
                _notification = null;
        };

        _notification = notification;
        NotificationService.Instance.Show(notification);
        Log.Info($"Feedback failed popup shown: tag_length={tag.Length}");
    }

    public void Close()
    {
        var notification = _notification;
        if (notification is null)
            return;

        _notification = null;
        NotificationService.Instance.Close(notification);
    }

    private static string GetResource(string name, string fallback)
    {
        // A missing resource falls back to the given text.
        return SystemStrings.ResourceManager.GetString(name) ?? fallback;
    }
}
