/*
 * Shows a timed prompt notification confirming that feedback was submitted, with the feedback tag
 * taken from the popup payload. Only one notification is tracked, in _notification. Show closes
 * the previous one before showing a new one. The notification's own close callback clears the
 * field only while it is still the tracked one. Only the tag's length is logged.
 */
using System;
using System.Text.Json;
using RenroRix.Notifications;
using RenroRix.Resources;

namespace RenroRix.Popups.Handlers;

public sealed class FeedbackSuccessHandler : IPopupHandler
{
    private static readonly AppLogger Log = AppLog.For<FeedbackSuccessHandler>();

    private NotificationItem? _notification;

    public PopupType Type => PopupType.FeedbackSuccess;

    public void Show(JsonElement? data)
    {
        string tagString = ReadTagStringForPopup(data) ?? string.Empty;

        Close();

        // Declared separately so the OnClosed lambda can capture the variable, because a local
        // cannot be read inside its own initializer.
        NotificationItem? notification = null;
        notification = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = GetResource("Feedback_SuccessTitle", "反馈提交成功"),
            Content = GetResource("Feedback_SuccessPrefix", "您反馈的")
                + tagString
                + GetResource("Feedback_SuccessSuffix", "问题已成功提交"),
            Icon = "pack://application:,,,/Assets/AppIcon.ico",
            TimeoutSeconds = 6,
            OnClosed = () =>
            {
                // A close callback from an older notification, arriving after a newer one was
                // shown, must not clear the newer reference.
                if (ReferenceEquals(_notification, notification))
                {
                    _notification = null;
                }
            }
        };
        _notification = notification;
        NotificationService.Instance.Show(notification);
        Log.Info($"Feedback success popup shown: tag_length={tagString.Length}");
    }

    public void Close()
    {
        NotificationItem? notification = _notification;
        if (notification is null)
        {
            return;
        }

        // The field is cleared before the service is asked to close, so a later Close or Show
        // finds nothing left to close.
        _notification = null;
        NotificationService.Instance.Close(notification);
    }

    /// <summary>
    /// Looks for a non-blank string under tag_string, feedback_type, then type_name at the top
    /// level. It then tries tag_string inside a data object, then inside a result object. For
    /// {"tag_string":" ","data":{"tag_string":"Audio"}} the blank top-level value is skipped and
    /// "Audio" is returned. Returns null for non-object payloads or when nothing matches.
    /// </summary>
    internal static string? ReadTagStringForPopup(JsonElement? data)
    {
        if (data is not { ValueKind: JsonValueKind.Object } root)
        {
            return null;
        }

        if (TryGetString(root, "tag_string", out string? tagString)
            || TryGetString(root, "feedback_type", out tagString)
            || TryGetString(root, "type_name", out tagString))
        {
            return tagString;
        }

        if (TryGetObject(root, "data", out JsonElement nested)
            && TryGetString(nested, "tag_string", out tagString))
        {
            return tagString;
        }

        if (TryGetObject(root, "result", out nested)
            && TryGetString(nested, "tag_string", out tagString))
        {
            return tagString;
        }

        return null;
    }

    private static bool TryGetObject(JsonElement element, string name, out JsonElement value)
    {
        return element.TryGetProperty(name, out value)
            && value.ValueKind == JsonValueKind.Object;
    }

    private static bool TryGetString(JsonElement element, string name, out string? value)
    {
        value = null;
        // value is assigned inside the condition, so on a false return it may still hold a blank
        // string. Callers use it only when true is returned.
        return element.TryGetProperty(name, out JsonElement property)
            && property.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value = property.GetString());
    }

    /// <summary>
    /// Falls back to the built-in text when the resource lookup returns null.
    /// </summary>
    private static string GetResource(string name, string fallback)
    {
        return Strings.ResourceManager.GetString(name) ?? fallback;
    }
}
