/*
 * Translates action names arriving as text into web intents, local UI targets or RPC method names,
 * and works with the JSON carried on those calls. Four ordinal lookup tables map action names to
 * their handling, and ExtractActionName pulls a name out of a tagged type string. IsOkResponse and
 * HasExplicitFailure judge success from the flags "ok", "success", "code" and, in the second,
 * "error". The eye-protection helpers build a request body from caller input and read the type and
 * switch from responses that may nest their payload under "data" or "result". SummarizeInput
 * produces a log-friendly view of input that shows only whitelisted field names and hides string
 * contents.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenroRix.Services;
using RenroRix.WebView;

namespace RenroRix;

internal static class ApplicationSideActionMapper
{
    /// <summary>
    /// Keys are matched with StringComparer.Ordinal, so lookups are exact and case-sensitive. The
    /// same rule applies to every map below.
    /// </summary>
    internal static readonly Dictionary<string, WebIntent> WebActionMap =
        new(StringComparer.Ordinal)
        {
            ["jump_rubbish_cleaner"] = WebIntent.ScanJunkFiles,
            ["jump_system_accelerate"] = WebIntent.OpenSystemAccelerate,
            ["jump_battery_management"] = WebIntent.OpenBatteryManagement,
            ["jump_replacement_assistant"] = WebIntent.OpenReplacementAssistant,
            ["jump_remote_control"] = WebIntent.OpenRemoteControl,
            ["jump_feedback_page"] = WebIntent.OpenFeedbackFromSuperElteria,
            ["jump_submit_feedback_page"] = WebIntent.OpenFeedbackSubmit,
            ["jump_setting_page"] = WebIntent.OpenSettingPage,
            ["jump_detailed_parameter_information_page"] = WebIntent.OpenDetailedParameterPage,
            ["jump_about_page"] = WebIntent.OpenAboutPage,
            ["check_update"] = WebIntent.CheckUpdate,
            ["jump_interconnect"] = WebIntent.Interoperability,
            ["jump_eye_protection_page"] = WebIntent.OpenDisplaySetting,
            ["jump_tools_page"] = WebIntent.OpenToolBox,
        };

    internal static readonly Dictionary<string, LocalActionTarget> LocalActionMap =
        new(StringComparer.Ordinal)
        {
            ["jump_device_center"] = LocalActionTarget.DeviceCenter,
            ["jump_miracast"] = LocalActionTarget.Miracast,
            ["jump_drop"] = LocalActionTarget.LanviRa,
            ["jump_smart_share_desktop"] = LocalActionTarget.SmartShareDesktop,
            ["jump_hot_spot"] = LocalActionTarget.HotSpot,
            ["jump_keyboard_mouse_share"] = LocalActionTarget.KeyboardMouseShare,
        };

    /// <summary>
    /// Values are RPC method names, not intents. For example, "eye_protection_switch" maps to
    /// "set_eye_protection_type".
    /// </summary>
    internal static readonly Dictionary<string, string> RpcActionMap =
        new(StringComparer.Ordinal)
        {
            ["jump_driver_manager_page"] = "scan_drivers",
            ["eye_protection_switch"] = "set_eye_protection_type",
        };

    /// <summary>
    /// Action names answered by querying. Some keys pass through unchanged, for example
    /// "get_battery_health_status".
    /// </summary>
    internal static readonly Dictionary<string, string> QueryActionMap =
        new(StringComparer.Ordinal)
        {
            ["get_eye_protection_switch"] = "get_eye_protection",
            ["get_battery_health_status"] = "get_battery_health_status",
            ["get_battery_available_time"] = "get_battery_time",
            ["get_remaining_battery_power"] = "get_battery_percent"
        };

    /// <summary>
    /// Only fields in this set are named in SummarizeInput output, and even these have their string
    /// values redacted. Any other field adds only to the unknown count.
    /// </summary>
    private static readonly HashSet<string> AllowedInputLogFields = new(StringComparer.Ordinal)
    {
        "type",
        "value",
        "enable",
        "on_off",
        "switch",
        "mode",
        "page"
    };

    /// <summary>
    /// Returns the text between the last '/' and the first ']' after it. For example,
    /// "x/jump_drop]" gives "jump_drop". Input with no '/', or with no ']' after it, is returned
    /// whole, and null or empty input gives an empty string.
    /// </summary>
    internal static string ExtractActionName(string? type)
    {
        if (string.IsNullOrEmpty(type))
        {
            return string.Empty;
        }

        var hashIndex = type.LastIndexOf('/');
        if (hashIndex < 0)
        {
            return type;
        }

        var bracketIndex = type.IndexOf(']', hashIndex);
        if (bracketIndex > hashIndex)
        {
            return type.Substring(hashIndex + 1, bracketIndex - hashIndex - 1);
        }

        return type;
    }

    /// <summary>
    /// Accepts any of three success signals: "ok": true, "success": true, or an integer "code" of
    /// 0. Property names are matched case-sensitively. Invalid JSON, or a root that is not an
    /// object (where TryGetProperty throws), is swallowed by the empty catch and yields false.
    /// </summary>
    internal static bool IsOkResponse(string response)
    {
        try
        {
            using var doc = JsonDocument.Parse(response);
            var root = doc.RootElement;

            if (root.TryGetProperty("ok", out var okElement)
                && okElement.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (root.TryGetProperty("success", out var successElement)
                && successElement.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (root.TryGetProperty("code", out var codeElement)
                && codeElement.ValueKind == JsonValueKind.Number
                && codeElement.TryGetInt32(out var code)
                && code == 0)
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Builds the reply envelope. targetCode is stored as its integer value, and actionRequestId is
    /// written under "target_response_id".
    /// </summary>
    internal static JsonObject BuildOutput(
        TargetCode targetCode,
        string clientRequestId,
        string actionRequestId,
        string targetOut)
    {
        return new JsonObject
        {
            ["target_code"] = (int)targetCode,
            ["client_request_id"] = clientRequestId,
            ["target_response_id"] = actionRequestId,
            ["target_out"] = targetOut
        };
    }

    /// <summary>
    /// element must be a JSON object, or TryGetProperty throws InvalidOperationException. A missing
    /// or non-string property gives an empty string instead of null.
    /// </summary>
    internal static string GetStringProperty(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Traced example: {"enable":true,"token":"abc","page":"x"} gives "{enable=true,
    /// page=&lt;redacted len=1&gt;, unknown=1}". The unknown count is appended after all known
    /// fields. Only JsonException is caught, and whitespace input never reaches the parser.
    /// </summary>
    internal static string SummarizeInput(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return "<empty>";
        }

        try
        {
            using var doc = JsonDocument.Parse(inputJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return $"<non-object len={inputJson.Length}>";
            }

            var parts = new List<string>();
            var unknownFieldCount = 0;
            foreach (var property in root.EnumerateObject())
            {
                if (!AllowedInputLogFields.Contains(property.Name))
                {
                    unknownFieldCount++;
                    continue;
                }

                parts.Add(property.Name + "=" + FormatAllowedValue(property.Value));
            }

            if (unknownFieldCount > 0)
            {
                parts.Add($"unknown={unknownFieldCount}");
            }

            return "{" + string.Join(", ", parts) + "}";
        }
        catch (JsonException)
        {
            return $"<invalid-json len={inputJson.Length}>";
        }
    }

    /// <summary>
    /// Only booleans and numbers appear verbatim. Strings show only their decoded length, and null,
    /// objects and arrays show the length of their raw JSON, for example null gives "&lt;redacted
    /// len=4&gt;".
    /// </summary>
    private static string FormatAllowedValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.String => $"<redacted len={(value.GetString() ?? string.Empty).Length}>",
            _ => $"<redacted len={value.GetRawText().Length}>"
        };
    }

    /// <summary>
    /// "enable" takes precedence and must be a JSON boolean, or the call fails even when "on_off"
    /// is valid. Without it, "on_off" may be a boolean, 0/1, or "0"/"1". Example: {"on_off":"1"}
    /// with type 2 gives requestJson {"val":1,"type":2} and enabled true. On any failure
    /// requestJson stays empty.
    /// </summary>
    internal static bool TryBuildEyeProtectionRequest(string inputJson, int type, out string requestJson, out bool enabled)
    {
        requestJson = string.Empty;
        enabled = false;

        try
        {
            using var doc = JsonDocument.Parse(inputJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (root.TryGetProperty("enable", out var enableElement))
            {
                if (enableElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    return false;
                }

                enabled = enableElement.GetBoolean();
            }
            else if (!(root.TryGetProperty("on_off", out var onOffElement)
                && TryReadBinarySwitch(onOffElement, out enabled)))
            {
                return false;
            }

            requestJson = JsonSerializer.Serialize(new
            {
                val = enabled ? 1 : 0,
                type
            });
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Looks for "type" at the root, then under "data", then under "result". The value may be an
    /// integer or a numeric string, for example "3" gives 3.
    /// </summary>
    internal static bool TryGetEyeProtectionType(string responseJson, out int type)
    {
        type = 0;
        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            return TryGetPayloadProperty(doc.RootElement, "type", out var typeElement)
                && TryGetIntValue(typeElement, out type);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike TryGetEyeProtectionType, this rejects responses that report an explicit failure.
    /// "switch" is tried before "on_off" across all three payload locations.
    /// </summary>
    internal static bool TryGetEyeProtectionSwitch(string responseJson, out int switchValue)
    {
        switchValue = 0;
        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || HasExplicitFailure(root))
            {
                return false;
            }

            if (TryGetPayloadProperty(root, "switch", out var switchElement)
                || TryGetPayloadProperty(root, "on_off", out switchElement))
            {
                return TryReadBinarySwitchValue(switchElement, out switchValue);
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    /// <summary>
    /// Used for request input. Numbers and numeric strings are accepted only when they are exactly
    /// 0 or 1, and a string "true" is rejected here.
    /// </summary>
    private static bool TryReadBinarySwitch(JsonElement element, out bool enabled)
    {
        enabled = false;
        if (element.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            enabled = element.GetBoolean();
            return true;
        }

        if (element.ValueKind == JsonValueKind.Number
            && element.TryGetInt32(out var numericValue)
            && numericValue is 0 or 1)
        {
            enabled = numericValue == 1;
            return true;
        }

        if (element.ValueKind == JsonValueKind.String
            && int.TryParse(element.GetString(), out numericValue)
            && numericValue is 0 or 1)
        {
            enabled = numericValue == 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Used for responses. It is more lenient than TryReadBinarySwitch because bool.TryParse also
    /// accepts the strings "true" and "false" in any letter case.
    /// </summary>
    private static bool TryReadBinarySwitchValue(JsonElement element, out int switchValue)
    {
        switchValue = 0;
        if (element.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            switchValue = element.GetBoolean() ? 1 : 0;
            return true;
        }

        if (element.ValueKind == JsonValueKind.Number
            && element.TryGetInt32(out var numericValue)
            && numericValue is 0 or 1)
        {
            switchValue = numericValue;
            return true;
        }

        if (element.ValueKind == JsonValueKind.String)
        {
            var stringValue = element.GetString();
            if (bool.TryParse(stringValue, out var boolValue))
            {
                switchValue = boolValue ? 1 : 0;
                return true;
            }

            if (int.TryParse(stringValue, out numericValue) && numericValue is 0 or 1)
            {
                switchValue = numericValue;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A failure is any one of these: a non-blank "error", a non-zero integer "code" (number or
    /// numeric string), "ok": false, or "success": false. Only root-level fields are checked, with
    /// case-insensitive names.
    /// </summary>
    private static bool HasExplicitFailure(JsonElement root)
    {
        // errorElement.ToString() gives a string's value or the raw JSON of other kinds, so an
        // empty string "" does not count as a failure.
        if (TryGetDirectProperty(root, "error", out var errorElement)
            && errorElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            && !string.IsNullOrWhiteSpace(errorElement.ToString()))
        {
            return true;
        }

        if (TryGetDirectProperty(root, "code", out var codeElement)
            && TryGetIntValue(codeElement, out var code)
            && code != 0)
        {
            return true;
        }

        if (TryGetDirectProperty(root, "ok", out var okElement)
            && okElement.ValueKind == JsonValueKind.False)
        {
            return true;
        }

        return TryGetDirectProperty(root, "success", out var successElement)
            && successElement.ValueKind == JsonValueKind.False;
    }

    /// <summary>
    /// Search order is root, then root.data, then root.result. A root match wins even if nested
    /// copies hold different values.
    /// </summary>
    private static bool TryGetPayloadProperty(JsonElement root, string propertyName, out JsonElement value)
    {
        if (TryGetDirectProperty(root, propertyName, out value))
        {
            return true;
        }

        if (TryGetDirectProperty(root, "data", out var dataElement)
            && TryGetDirectProperty(dataElement, propertyName, out value))
        {
            return true;
        }

        if (TryGetDirectProperty(root, "result", out var resultElement)
            && TryGetDirectProperty(resultElement, propertyName, out value))
        {
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Returns the first property, in document order, whose name matches ignoring case. A
    /// non-object element always gives false.
    /// </summary>
    private static bool TryGetDirectProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Accepts Int32 numbers or strings that int.TryParse accepts. Fractional or out-of-range
    /// numbers fail.
    /// </summary>
    private static bool TryGetIntValue(JsonElement element, out int value)
    {
        value = 0;
        if (element.ValueKind == JsonValueKind.Number)
        {
            return element.TryGetInt32(out value);
        }

        return element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out value);
    }
}
