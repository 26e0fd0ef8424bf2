/*
 * Reads a device's battery level and charging state from a JSON object. The object may use
 * camelCase or snake_case names, and may encode numbers and booleans natively or as strings. Parse
 * yields default, with HasValue false, when no usable level exists. Otherwise it clamps the level
 * and takes charging from an explicit flag, falling back to a nonzero power status.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RenroRix.Services.SmartShare;

internal readonly record struct SmartShareDeviceBatterySnapshot(
    bool HasValue,
    int BatteryPercent,
    bool IsCharging)
{
    public static SmartShareDeviceBatterySnapshot Parse(JsonElement device)
    {
        // A negative level counts as no reading. Returning default leaves HasValue false and
        // BatteryPercent at 0.
        if (!TryReadInt32(device, out var battery, "batteryLevel", "battery_level") || battery < 0)
        {
            return default;
        }

        // An explicit charging flag wins even when it is false. Only when none of the three names
        // parses is powerStatus consulted; for example, powerStatus "2" gives true.
        var charging = TryReadBoolean(device, out var explicitCharging, "isCharging", "is_charging", "charging")
            ? explicitCharging
            : TryReadInt32(device, out var powerStatus, "powerStatus", "power_status") && powerStatus != 0;

        // Levels above 100 are capped, so 130 becomes 100.
        return new SmartShareDeviceBatterySnapshot(true, Math.Clamp(battery, 0, 100), charging);
    }

    /// <summary>
    /// Names are tried in order, and a present but unparsable property falls through to the next
    /// name. For example, batteryLevel null with battery_level 80 yields 80.
    /// </summary>
    private static bool TryReadInt32(JsonElement obj, out int result, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            if (!obj.TryGetProperty(name, out var property))
            {
                continue;
            }

            if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out result))
            {
                return true;
            }

            if (property.ValueKind == JsonValueKind.String &&
                int.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }
        }

        result = 0;
        return false;
    }

    /// <summary>
    /// Accepts true or false, a number where nonzero means true, or a string that bool.TryParse or
    /// an integer parse accepts, such as "True" or "1".
    /// </summary>
    private static bool TryReadBoolean(JsonElement obj, out bool result, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            if (!obj.TryGetProperty(name, out var property))
            {
                continue;
            }

            if (property.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                result = property.GetBoolean();
                return true;
            }

            if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var numericBool))
            {
                result = numericBool != 0;
                return true;
            }

            if (property.ValueKind == JsonValueKind.String)
            {
                var text = property.GetString();
                if (bool.TryParse(text, out result))
                {
                    return true;
                }

                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out numericBool))
                {
                    result = numericBool != 0;
                    return true;
                }
            }
        }

        result = false;
        return false;
    }
}
