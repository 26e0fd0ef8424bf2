/*
 * Turns JSON replies shaped like {"code":0,"data":{...}} into typed performance-mode, power and
 * battery values. Each public method calls TryGetData, which rejects blank text, malformed JSON, a
 * missing or non-zero integer code, or a data value that is not an object. It then reads one
 * property through TryGetInt32 or TryParseBooleanDataValue. Every out value is set to a default
 * before any check, so a false return leaves that default.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

internal static class PerformanceModeProtocol
{
    internal static bool TryParseMode(string? responseJson, out PerformanceModeValue mode)
    {
        mode = PerformanceModeValue.Silence;
        if (!TryGetData(responseJson, out var data) || !TryGetInt32(data["mode"], out var rawMode))
        {
            return false;
        }

        // Unknown codes still assign Silence but return false: a rawMode of 5 gives Silence and
        // false, so callers must check the return value.
        mode = rawMode switch
        {
            0 => PerformanceModeValue.Silence,
            1 => PerformanceModeValue.Balance,
            2 => PerformanceModeValue.Speed,
            3 => PerformanceModeValue.Decepticon,
            10 => PerformanceModeValue.Intelligent,
            11 => PerformanceModeValue.LongBatteryLife,
            _ => PerformanceModeValue.Silence,
        };
        // Only 0–3 and 10–11 are valid; 4 through 9 are rejected.
        return rawMode is >= 0 and <= 3 or >= 10 and <= 11;
    }

    internal static bool TryParseSetSucceeded(string? responseJson, out bool succeeded)
    {
        return TryParseBooleanDataValue(responseJson, "result", out succeeded);
    }

    internal static bool TryParseFirstPowerSave(string? responseJson, out bool isFirstPowerSave)
    {
        isFirstPowerSave = false;
        if (!TryGetData(responseJson, out var data)
            || !TryGetInt32(data["result"], out var rawResult)
            || rawResult is not (0 or 1))
        {
            return false;
        }

        // A raw 0 yields true and 1 yields false; any other value fails.
        isFirstPowerSave = rawResult == 0;
        return true;
    }

    internal static bool TryParseDecepticonEnabled(string? responseJson, out bool enabled)
    {
        return TryParseBooleanDataValue(responseJson, "enable", out enabled);
    }

    internal static bool TryParseModernModesSupported(string? responseJson, out bool supported)
    {
        return TryParseBooleanDataValue(responseJson, "result", out supported);
    }

    internal static bool TryParseRatedPowerAdapter(string? responseJson, out bool isRated)
    {
        return TryParseBooleanDataValue(responseJson, "result", out isRated);
    }

    internal static bool TryParseBatteryPercent(string? responseJson, out int percent)
    {
        percent = 0;
        // battery_percent is tried first and result only if it cannot be read. A battery_percent
        // of 150 parses, so result is never tried and the range check returns false.
        if (!TryGetData(responseJson, out var data)
            || (!TryGetInt32(data["battery_percent"], out percent)
                && !TryGetInt32(data["result"], out percent))
            || percent is < 0 or > 100)
        {
            return false;
        }

        return true;
    }

    internal static bool TryParseAcPowerConnected(string? responseJson, out bool isConnected)
    {
        isConnected = false;
        if (!TryGetData(responseJson, out var data)
            || !TryGetInt32(data["ac_power_status"], out var rawStatus)
            || rawStatus is not (0 or 1))
        {
            return false;
        }

        // A raw 0 means connected and 1 means disconnected.
        isConnected = rawStatus == 0;
        return true;
    }

    private static bool TryParseBooleanDataValue(string? responseJson, string propertyName, out bool value)
    {
        value = false;
        if (!TryGetData(responseJson, out var data))
        {
            return false;
        }

        var node = data[propertyName];
        if (node is not JsonValue jsonValue)
        {
            return false;
        }

        // A JSON true or false is taken as-is. Otherwise 0 or 1 is accepted as a number or a
        // numeric string, so "1" gives true and 2 fails.
        if (jsonValue.TryGetValue<bool>(out value))
        {
            return true;
        }

        if (TryGetInt32(node, out var intValue) && intValue is 0 or 1)
        {
            value = intValue == 1;
            return true;
        }

        return false;
    }

    private static bool TryGetData(string? responseJson, out JsonObject data)
    {
        data = null!;
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return false;
        }

        try
        {
            // The JSON text "null" parses to null and fails the JsonObject test. Malformed text
            // throws a JsonException, which the catch below turns into false.
            if (JsonNode.Parse(responseJson) is not JsonObject root
                || !TryGetInt32(root["code"], out var code)
                || code != 0
                || root["data"] is not JsonObject rawData)
            {
                return false;
            }

            data = rawData;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryGetInt32(JsonNode? node, out int value)
    {
        value = 0;
        if (node is not JsonValue jsonValue)
        {
            return false;
        }

        if (jsonValue.TryGetValue<int>(out value))
        {
            return true;
        }

        // Covers values that read as long but not int, keeping only those within int range.
        if (jsonValue.TryGetValue<long>(out var longValue) && longValue is >= int.MinValue and <= int.MaxValue)
        {
            value = (int)longValue;
            return true;
        }

        // Numeric strings such as "42" are parsed with the invariant culture; "4.2" or "abc" fail.
        return jsonValue.TryGetValue<string>(out var stringValue)
            && int.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
