/*
 * Parses camera-cooperation JSON and maps camera ids that may end in a "_front" or "_back" suffix.
 * Camera list parsing unwraps the RPC payload, reads each entry leniently, drops entries without a
 * cameraId, and infers a missing facing from the id suffix. Selection splitting, id composing and
 * removal lists all use ResolveFacing, so they agree on one suffix convention. Event parameter
 * readers look in eventData.payload when both levels exist, otherwise in the parameters
 * themselves, and return defaults instead of throwing on missing or mistyped fields.
 */
using System.Text.Json;

namespace RenroRix.Services.SmartShare;

internal static class CameraCooperationProtocol
{
    internal static IReadOnlyList<CameraCooperationCameraInfo> ParseCameraListResponse(string responseJson)
    {
        using var document = JsonDocument.Parse(responseJson);
        var payload = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);

        // A missing or non-array "cameras" is treated as malformed and throws; a malformed JSON
        // string already throws at Parse.
        if (!TryGetProperty(payload, propertyName: "cameras", out var cameras) || cameras.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Camera list response does not contain a cameras array.");
        }

        var infos = new List<CameraCooperationCameraInfo>();
        foreach (var item in cameras.EnumerateArray())
        {
            var cameraId = ReadString(item, propertyName: "cameraId");
            // Entries with no usable id are skipped silently, so the result may be shorter than
            // the array or empty.
            if (string.IsNullOrWhiteSpace(cameraId))
            {
                continue;
            }

            // If an entry has id "dev1_back" and no facing, the facing becomes "back"; an id
            // without a suffix gives an empty facing.
            var facingValue = ReadString(item, propertyName: "facing");
            infos.Add(new CameraCooperationCameraInfo(
                cameraId,
                ReadString(item, propertyName: "deviceName"),
                ReadInt32(item, propertyName: "cameraType"),
                string.IsNullOrWhiteSpace(facingValue) ? ResolveFacing(cameraId) : facingValue));
        }

        return infos;
    }

    /// <summary>
    /// The suffix match ignores case, but the result is always lowercase: "cam_FRONT" gives
    /// "front". Ids without either suffix give an empty string.
    /// </summary>
    internal static string ResolveFacing(string cameraId)
    {
        if (cameraId.EndsWith("_front", StringComparison.OrdinalIgnoreCase))
        {
            return "front";
        }

        if (cameraId.EndsWith("_back", StringComparison.OrdinalIgnoreCase))
        {
            return "back";
        }

        return string.Empty;
    }

    internal static CameraCooperationCameraSelection ResolveCameraSelection(string cameraId, string facing)
    {
        var inferredFacing = ResolveFacing(cameraId);
        // A suffix on the id wins over the facing argument: ("dev1_front", "back") resolves to
        // facing "front".
        var resolvedFacing = !string.IsNullOrEmpty(inferredFacing) ? inferredFacing : NormalizeFacing(facing);
        // The slice removes the facing word plus its underscore: "dev1_front" (10 chars) minus 6
        // gives "dev1". A bare id such as ("dev1", "BACK") stays "dev1" with facing "back".
        var resolvedCameraId = string.IsNullOrEmpty(inferredFacing)
            ? cameraId
            : cameraId[..^(inferredFacing.Length + 1)];

        return new CameraCooperationCameraSelection(resolvedCameraId, resolvedFacing);
    }

    /// <summary>
    /// This is the inverse of ResolveCameraSelection. An id that already has a suffix is returned
    /// unchanged, so it never gets a second suffix. ("dev1", "Front") gives "dev1_front"; an
    /// unknown facing gives plain "dev1".
    /// </summary>
    internal static string ComposeCameraId(string deviceId, string facing)
    {
        if (!string.IsNullOrEmpty(ResolveFacing(deviceId)))
        {
            return deviceId;
        }

        var normalizedFacing = NormalizeFacing(facing);
        return string.IsNullOrEmpty(normalizedFacing) ? deviceId : $"{deviceId}_{normalizedFacing}";
    }

    internal static IReadOnlyList<string> GetCameraIdsForRemoval(string deviceId)
    {
        if (!string.IsNullOrEmpty(ResolveFacing(deviceId)))
        {
            return [deviceId];
        }

        // A bare device id could be registered under any of these three forms, so all of them are
        // returned for removal.
        return [deviceId, $"{deviceId}_front", $"{deviceId}_back"];
    }

    /// <summary>
    /// The comparison ignores case and also accepts null, which like any other unrecognised value
    /// gives an empty string.
    /// </summary>
    private static string NormalizeFacing(string facing)
    {
        if (string.Equals(facing, "front", StringComparison.OrdinalIgnoreCase))
        {
            return "front";
        }

        if (string.Equals(facing, "back", StringComparison.OrdinalIgnoreCase))
        {
            return "back";
        }

        return string.Empty;
    }

    internal static string GetPayloadJson(JsonElement parameters)
    {
        var payload = GetPayload(parameters);
        // Scalar or missing payloads become "{}" so callers always receive object or array text.
        return payload.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? payload.GetRawText()
            : "{}";
    }

    internal static bool ParseShowCameraBall(JsonElement parameters)
    {
        if (!TryGetProperty(GetPayload(parameters), propertyName: "open", out var open))
        {
            return false;
        }

        // "1" fails bool.TryParse but passes int.TryParse and gives true. Fractional numbers,
        // numbers outside int range, and other strings give false.
        return open.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when open.TryGetInt32(out var number) => number != 0,
            JsonValueKind.String when bool.TryParse(open.GetString(), out var boolean) => boolean,
            JsonValueKind.String when int.TryParse(open.GetString(), out var number) => number != 0,
            _ => false
        };
    }

    internal static string ParseShowCombinedPrompt(JsonElement parameters)
    {
        if (!TryGetProperty(GetPayload(parameters), propertyName: "appName", out var appName))
        {
            return string.Empty;
        }

        // A non-string appName returns its raw JSON text, so a number 5 becomes "5".
        return appName.ValueKind == JsonValueKind.String
            ? appName.GetString() ?? string.Empty
            : appName.ToString();
    }

    private static JsonElement GetPayload(JsonElement parameters)
    {
        return TryGetProperty(parameters, propertyName: "eventData", out var eventData) &&
               TryGetProperty(eventData, propertyName: "payload", out var payload)
            ? payload
            : parameters;
    }

    private static string ReadString(JsonElement parameters, string propertyName)
    {
        // A non-string value returns its raw JSON text, and a missing property returns an empty
        // string.
        return TryGetProperty(parameters, propertyName, out var value)
            ? value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : value.ToString()
            : string.Empty;
    }

    private static int ReadInt32(JsonElement parameters, string propertyName)
    {
        if (!TryGetProperty(parameters, propertyName, out var value))
        {
            return 0;
        }

        // Numbers that do not fit an int, fractions, and non-numeric strings all read as 0, the
        // same as a missing property.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), out var number) => number,
            _ => 0
        };
    }

    private static bool TryGetProperty(JsonElement parameters, string propertyName, out JsonElement value)
    {
        value = default;
        // The kind check comes first because JsonElement.TryGetProperty throws on an element that
        // is not an object.
        return parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(propertyName, out value);
    }
}
