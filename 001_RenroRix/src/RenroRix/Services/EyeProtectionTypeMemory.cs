/*
 * Keeps one process-wide remembered eye-protection type behind a lock and fills it from request
 * and response JSON. Both recorders skip payloads whose on_off is 0, so turning the feature off
 * never overwrites the remembered type. ResolveEffectiveType and RestoreRememberedTypeWhenDisabled
 * read that value back and let it win over the server's while the feature is off. Malformed JSON
 * is ignored and leaves the state unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroRix.Services;

/// <summary>Remembers the last eye-protection type in memory.</summary>
internal static class EyeProtectionTypeMemory
{
    private static readonly object Gate = new();
    private static int? _lastSelectedType;

    internal static int? LastSelectedType
    {
        get { lock (Gate) return _lastSelectedType; }
    }

    internal static void Record(int type)
    {
        lock (Gate) _lastSelectedType = type;
    }

    internal static void Reset()
    {
        lock (Gate) _lastSelectedType = null;
    }

    /// <summary>
    /// When enabled, the server's type wins; when disabled, the remembered one does. For example,
    /// enabled=false with last=2 and serverType=1 gives 2. With neither known, the result is 0.
    /// </summary>
    internal static int ResolveEffectiveType(bool enabled, int? serverType)
    {
        // Read once, so both branches use the same snapshot under a single lock.
        var last = LastSelectedType;
        if (!enabled)
            return last ?? serverType ?? 0;
        return serverType ?? last ?? 0;
    }

    internal static void RecordFromRequest(string? requestJson)
    {
        if (string.IsNullOrWhiteSpace(requestJson)) return;
        try
        {
            using var doc = JsonDocument.Parse(requestJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            if (root.TryGetProperty("on_off", out var onOffEl)
                && onOffEl.TryGetInt32(out var onOff)
                && onOff == 0)
                return; // disable keeps type out of the payload
            if (root.TryGetProperty("type", out var t) && t.TryGetInt32(out var type))
                Record(type);
        }
        catch (JsonException)
        {
        }
    }

    internal static void RecordFromResponse(string? responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson)) return;
        try
        {
            var root = JsonNode.Parse(responseJson);
            if (root is null) return;
            // Fields may sit under "data" or at the root, and the nested value is preferred.
            // ToJsonString yields raw JSON text, so a quoted "0" does not parse as an int here.
            var onOff = root["data"]?["on_off"] ?? root["on_off"];
            if (onOff is not null
                && int.TryParse(onOff.ToJsonString(), out var onOffInt)
                && onOffInt == 0)
                return;
            var node = root["data"]?["type"] ?? root["type"];
            if (node is null) return;
            if (int.TryParse(node.ToJsonString(), out var type))
                Record(type);
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>When off, keep the remembered mode in the JSON.</summary>
    internal static string? RestoreRememberedTypeWhenDisabled(string? responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson) || LastSelectedType is not { } remembered)
            return responseJson;

        try
        {
            if (JsonNode.Parse(responseJson) is not JsonObject root)
                return responseJson;

            // Writes into "data" when it is an object, otherwise into the root. This happens only
            // when on_off is a numeric 0.
            var target = (root["data"] as JsonObject) ?? root;
            var onOff = target["on_off"];
            if (onOff is null || !int.TryParse(onOff.ToJsonString(), out var on) || on != 0)
                return responseJson;

            target["type"] = remembered;
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            // Unparseable input is returned unchanged.
            return responseJson;
        }
    }
}
