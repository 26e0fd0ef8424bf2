/*
 * Converts low-power JSON parameters into event records and builds the JSON for the power-saving
 * switch. The parse methods go through ReadString and ReadInt32, which share TryGetProperty. Any
 * missing, mistyped or non-object input becomes an empty string or 0 instead of throwing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroRix.Services.SmartShare;

internal static class LowPowerNotificationProtocol
{
    internal static LowPowerNotificationArrivedEvent ParseArrived(JsonElement parameters)
    {
        // A negative "time" is clamped to 0; "level" is passed through unchanged.
        return new LowPowerNotificationArrivedEvent(
            ReadString(parameters, "deviceName"),
            ReadInt32(parameters, "level"),
            Math.Max(0, ReadInt32(parameters, "time")));
    }

    internal static LowPowerNotificationPowerSavingModeActivatedEvent ParsePowerSavingModeActivated(
        JsonElement parameters)
    {
        return new LowPowerNotificationPowerSavingModeActivatedEvent(ReadString(parameters, "deviceName"));
    }

    internal static (int Hours, int Minutes) SplitEstimatedTime(int totalMinutes)
    {
        // Negative totals count as 0; 135 splits into (2, 15).
        var normalizedMinutes = Math.Max(0, totalMinutes);
        return (normalizedMinutes / 60, normalizedMinutes % 60);
    }

    internal static JsonObject CreatePowerSavingModeParameters(bool enabled)
    {
        return new JsonObject
        {
            ["activate"] = enabled,
        };
    }

    private static string ReadString(JsonElement parameters, string propertyName)
    {
        if (!TryGetProperty(parameters, propertyName, out var value))
        {
            return string.Empty;
        }

        // Non-string values are kept as their raw JSON text, so the number 42 reads as "42".
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
    }

    private static int ReadInt32(JsonElement parameters, string propertyName)
    {
        if (!TryGetProperty(parameters, propertyName, out var value))
        {
            return 0;
        }

        // Numeric strings such as "80" are parsed, while fractions like 3.5 and values beyond the
        // Int32 range give 0.
        return value.ValueKind switch
        {
            JsonValueKind.String when int.TryParse(value.GetString(), out var parsed) =>
                parsed,
            JsonValueKind.Number when value.TryGetInt32(out var parsed) =>
                parsed,
            _ => 0,
        };
    }

    private static bool TryGetProperty(JsonElement parameters, string propertyName, out JsonElement value)
    {
        value = default;
        // The kind check comes first because JsonElement.TryGetProperty throws on anything that is
        // not an object.
        return parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(propertyName, out value);
    }
}
