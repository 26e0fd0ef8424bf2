/*
 * Reads the hardware_ids array from a repair request's JSON and reduces it to distinct, non-blank
 * IDs. TryGetRequestedCount reuses that result, so the count is the number of unique IDs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroRix.Settings;

/// <summary>
/// 解析首页一键修复请求中的唯一硬件项集合，
/// 不按展示行数或 actions 长度制造完成量。
/// </summary>
public static class DriverRepairRequestParser
{
    public static bool TryGetHardwareIds(string requestJson, out IReadOnlyList<string> hardwareIds)
    {
        hardwareIds = Array.Empty<string>();
        try
        {
            if (JsonNode.Parse(requestJson) is not JsonObject request ||
                request["hardware_ids"] is not JsonArray values)
            {
                return false;
            }

            // Ordinal, case-sensitive dedupe: ["x","x"," ",null,"y"] gives ["x","y"] and a count
            // of 2. A non-string element makes GetValue throw, and that is handled below.
            var distinct = values
                .Select(node => node?.GetValue<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // An array with no usable ID fails instead of returning an empty list.
            if (distinct.Length == 0)
            {
                return false;
            }

            hardwareIds = distinct;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public static bool TryGetRequestedCount(string requestJson, out long count)
    {
        count = 0;
        if (!TryGetHardwareIds(requestJson, out var hardwareIds))
        {
            return false;
        }

        count = hardwareIds.Count;
        return true;
    }
}
