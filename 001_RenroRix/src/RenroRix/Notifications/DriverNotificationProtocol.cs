/*
 * Turns a JSON response into a DriverNotificationData and signals malformed input by returning
 * false, not by throwing. Fields are read from a nested "data" object when one exists, otherwise
 * from the root. The private helpers enforce the type and blank-value checks. The other public
 * methods are standalone predicates on window state, intent values and titles.
 */
using System.Text.Json;
using RenroRix.Notifications;

namespace RenroRix.Notifications;

public static class DriverNotificationProtocol
{
    public const int NoActionIntent = 0;

    private const int HiddenButtonIntent = -1;
    private const int FirstSupportedIntent = 3;
    private const int LastSupportedIntent = 10;
    private const int RestartPromptIntent = 16;

    /// <summary>
    /// On any failure this returns false and leaves notification null; a JsonException from Parse
    /// is caught, so callers only need to test the result.
    /// </summary>
    public static bool TryParse(string responseJson, out DriverNotificationData? notification)
    {
        notification = null;
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // If "data" exists but is not an object, such as a string, the root is read instead.
            var source = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                ? data
                : root;
            // The icon number must match a defined DriverNotificationIcon member, so an unknown
            // value rejects the whole response rather than being cast.
            if (!TryGetRequiredString(source, "title", out var title) ||
                !TryGetRequiredString(source, "content", out var content) ||
                !TryGetRequiredString(source, "left_btn_content", out var leftText) ||
                !TryGetInt32(source, "left_btn_intent", out var leftIntent) ||
                !TryGetInt32(source, "icon", out var iconValue) ||
                !Enum.IsDefined(typeof(DriverNotificationIcon), iconValue))
            {
                return false;
            }

            DriverNotificationAction? secondary = null;
            var hasRightText = source.TryGetProperty("right_btn_content", out var rightTextElement);
            var hasRightIntent = source.TryGetProperty("right_btn_intent", out _);
            // Right button text and intent must appear together; either one alone makes the
            // response invalid.
            if (hasRightText != hasRightIntent)
            {
                return false;
            }

            if (hasRightText)
            {
                if (rightTextElement.ValueKind != JsonValueKind.String ||
                    !TryGetInt32(source, "right_btn_intent", out var rightIntent))
                {
                    return false;
                }

                var rightText = rightTextElement.GetString();
                // Blank right text is accepted only with intent -1, and then no secondary action
                // is built; blank text with intent 5 fails.
                if (string.IsNullOrWhiteSpace(rightText))
                {
                    if (rightIntent != HiddenButtonIntent)
                    {
                        return false;
                    }
                }
                else
                {
                    secondary = new DriverNotificationAction(rightText, rightIntent);
                }
            }

            notification = new DriverNotificationData(
                (DriverNotificationIcon)iconValue,
                title,
                content,
                new DriverNotificationAction(leftText, leftIntent),
                secondary);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool ShouldShow(bool isMainWindowMinimized)
    {
        return isMainWindowMinimized;
    }

    /// <summary>
    /// Operator precedence groups this as (3 through 10 inclusive) or 16, so 2 and 11 give false
    /// while 16 gives true.
    /// </summary>
    public static bool IsSupportedIntent(int intent)
    {
        return intent is >= FirstSupportedIntent
            and <= LastSupportedIntent
            or RestartPromptIntent;
    }

    /// <summary>
    /// Exact ordinal comparison against two fixed titles, so any extra whitespace or character
    /// means no match.
    /// </summary>
    public static bool IsHostOptimizationTitle(string title)
    {
        return title == "驱动优化完成" || title == "即将安装BIOS驱动";
    }

    private static bool TryGetRequiredString(JsonElement data, string propertyName, out string value)
    {
        value = string.Empty;
        if (!data.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // A present but blank string, such as "   ", is treated like a missing field.
        value = property.GetString() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    private static bool TryGetInt32(JsonElement data, string propertyName, out int value)
    {
        value = default;
        // Fractional or out-of-range numbers such as 3.5 fail, and a numeric string like "3" fails
        // the kind check.
        return data.TryGetProperty(propertyName, out var property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetInt32(out value);
    }
}
