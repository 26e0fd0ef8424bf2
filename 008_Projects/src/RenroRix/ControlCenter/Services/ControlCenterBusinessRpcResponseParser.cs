/*
 * Decides whether a JSON RPC reply counts as success. A non-null top-level "error" fails it, and a
 * "result" member is unwrapped if present. The first of "ok", "success" or a numeric "code" that
 * is found then decides the outcome. Blank, unparsable or unrecognised replies yield false.
 */
using System.Text.Json;

namespace RenroRix.ControlCenter.Services;

public static class ControlCenterBusinessRpcResponseParser
{
    public static bool IsOkResponse(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
            return false;

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
                return false;

            if (root.TryGetProperty("result", out var result))
                root = result;

            // The order matters: {"ok":false,"success":true} returns false because "ok" is checked
            // before "success".
            if (root.TryGetProperty("ok", out var ok))
                return ok.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("success", out var success))
                return success.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("code", out var code) &&
                code.ValueKind == JsonValueKind.Number &&
                code.TryGetInt32(out var parsedCode))
            {
                return parsedCode == 0;
            }

            return false;
        }
        catch
        {
            // Also reached when the root or "result" is not an object, because TryGetProperty then
            // throws.
            return false;
        }
    }
}
