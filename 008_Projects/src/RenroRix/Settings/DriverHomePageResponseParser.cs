/*
 * Turns a JSON command response into a DriverHomePageState and a long value, returning false
 * instead of throwing when the JSON text is malformed. Fields come from a nested "data" object
 * when present, otherwise from the root. A numeric "state" takes precedence and is finally checked
 * by DriverHomePageValueStore.IsValidValue; failing that, a string "stage" is mapped to a state
 * with a fixed or read value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroRix.Settings;

/// <summary>
/// 解析驱动首页命令响应，支持数字 state 与字符串 stage 两种形式。
/// </summary>
public static class DriverHomePageResponseParser
{
    public static bool TryParse(string responseJson, out DriverHomePageState state, out long value)
    {
        state = default;
        value = 0;

        try
        {
            if (JsonNode.Parse(responseJson) is not JsonObject root)
            {
                return false;
            }

            // If "data" is missing or not an object, the root is used, so
            // {"data":{"state":1,"value":0}} and {"state":1,"value":0} parse alike.
            var data = root["data"] as JsonObject ?? root;
            if (TryGetInt(data["state"], out var numericState))
            {
                // The state must fit in int and match a defined enum member before the cast; a
                // missing or non-integer "value" rejects the response, and state 4294967296 fails
                // the range test.
                if (!TryGetInt(data["value"], out value) || numericState is < int.MinValue or > int.MaxValue || !Enum.IsDefined(typeof(DriverHomePageState), (int)numericState))
                {
                    return false;
                }

                state = (DriverHomePageState)checked((int)numericState);
                return DriverHomePageValueStore.IsValidValue(state, value);
            }

            // A stage that is not a JSON string, such as a number, becomes null and is rejected
            // like an empty one.
            var stage = data["stage"] is JsonValue stageValue && stageValue.TryGetValue(out string? stageText) ? stageText : null;
            if (string.IsNullOrWhiteSpace(stage))
            {
                return false;
            }

            if (stage is "scanning" or "scaning")
            {
                state = DriverHomePageState.Scanning;
                value = -1;
            }
            else if (stage is "scan_end" or "finished" or "finish")
            {
                state = DriverHomePageState.ScanEnd;
                // Only this stage reads "value", and it falls back to 0 instead of failing.
                value = TryGetInt(data["value"], out var count) ? count : 0;
            }
            else if (stage == "repair_end")
            {
                state = DriverHomePageState.RepairEnd;
                value = 0;
            }
            else if (stage is "scan_fail" or "failed" or "canceled" or "cancelled")
            {
                state = DriverHomePageState.ScanFail;
                value = -1;
            }
            else
            {
                return false;
            }

            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON text ends in false rather than an exception.
            return false;
        }
    }

    private static bool TryGetInt(JsonNode? node, out long value)
    {
        value = 0;
        // Objects, arrays and null nodes give false with value left at 0.
        return node is JsonValue jsonValue && jsonValue.TryGetValue(out value);
    }
}
