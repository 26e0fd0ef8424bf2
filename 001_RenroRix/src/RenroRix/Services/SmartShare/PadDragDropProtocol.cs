/*
 * Reads the JSON parameters of Pad drag-and-drop events and responses into typed values, and picks
 * which cancel methods to call. A progress value needs both lengths, while a missing or unreadable
 * result becomes TransferFailed. The "using" response is unwrapped through
 * SmartShareRpcResponseProtocol before its flag is read. The private readers accept values given
 * either as JSON numbers or as numeric strings.
 */
using System.Text.Json;

namespace RenroRix.Services.SmartShare;

/// <summary>单向 Pad 拖拽树在面板线程上投影出的明确进度快照。</summary>
public readonly record struct PadDragDropProgressEventArgs(
    ulong TotalLength,
    ulong TransferredLength);

/// <summary>Pad 拖拽完成事件的强类型结果，不向 UI 暴露平台自由字符串。</summary>
public enum PadDragDropResult
{
    TransferCompleted = 0,
    TransferFailed = 1,
    FilesOccupied = 9
}

/// <summary>Pad 拖拽事件与 cancelV10/V20 职责隔离解析器。</summary>
internal static class PadDragDropProtocol
{
    /// <summary>
    /// These are the method names that GetCancelMethods returns, one for each version in use.
    /// </summary>
    internal const string CancelV10Method = "smartshare.padshare.dragdrop.cancelV10";
    internal const string CancelV20Method = "smartshare.padshare.dragdrop.cancelV20";

    public static bool TryParseProgress(
        JsonElement parameters,
        out PadDragDropProgressEventArgs progress)
    {
        progress = default;
        // A non-object payload, a missing field, or a value outside the ulong range fails the
        // whole parse and leaves progress at default.
        if (parameters.ValueKind != JsonValueKind.Object
            || !parameters.TryGetProperty("totalLen", out var totalLength)
            || !parameters.TryGetProperty("transferredLen", out var transferredLength)
            || !TryReadUInt64(totalLength, out var total)
            || !TryReadUInt64(transferredLength, out var transferred))
        {
            return false;
        }

        progress = new PadDragDropProgressEventArgs(total, transferred);
        return true;
    }

    public static PadDragDropResult ParseResult(JsonElement parameters)
    {
        // Undefined codes such as 5 fall back to TransferFailed, as do missing or non-integer
        // values, so callers only ever see declared enum members.
        if (parameters.ValueKind != JsonValueKind.Object
            || !parameters.TryGetProperty("result", out var value)
            || !TryReadInt32(value, out var rawValue)
            || !Enum.IsDefined(typeof(PadDragDropResult), rawValue))
        {
            return PadDragDropResult.TransferFailed;
        }

        return (PadDragDropResult)rawValue;
    }

    public static bool TryParseUsingResponse(string responseJson, out bool isUsing)
    {
        isUsing = false;
        // Only JsonException is caught; malformed JSON yields false and leaves isUsing false.
        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var payload = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);
            return payload.ValueKind == JsonValueKind.Object
                   && payload.TryGetProperty("using", out var value)
                   && TryReadBoolean(value, out isUsing);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the cancel methods for each version in use, V10 first; when neither is in use the
    /// list is empty.
    /// </summary>
    public static IReadOnlyList<string> GetCancelMethods(
        bool isUsingV10,
        bool isUsingV20)
    {
        if (isUsingV10 && isUsingV20)
        {
            return [CancelV10Method, CancelV20Method];
        }

        if (isUsingV10)
        {
            return [CancelV10Method];
        }

        return isUsingV20 ? [CancelV20Method] : [];
    }

    private static bool TryReadUInt64(JsonElement element, out ulong value)
    {
        value = 0;
        if (element.ValueKind == JsonValueKind.Number)
        {
            return element.TryGetUInt64(out value);
        }

        // Numbers sent as strings, such as "1024", are also accepted.
        return element.ValueKind == JsonValueKind.String
               && ulong.TryParse(element.GetString(), out value);
    }

    private static bool TryReadInt32(JsonElement element, out int value)
    {
        value = 0;
        if (element.ValueKind == JsonValueKind.Number)
        {
            return element.TryGetInt32(out value);
        }

        return element.ValueKind == JsonValueKind.String
               && int.TryParse(element.GetString(), out value);
    }

    private static bool TryReadBoolean(JsonElement element, out bool value)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.True or JsonValueKind.False:
                value = element.GetBoolean();
                return true;
            // Any integer counts: 0 means false and every other value means true. A number that
            // doesn't fit an int matches no case and falls through to failure.
            case JsonValueKind.Number when element.TryGetInt32(out var number):
                value = number != 0;
                return true;
            case JsonValueKind.String:
                var text = element.GetString();
                // Strings accept "true" or "false" in any letter case first, and then integer text
                // such as "1".
                if (bool.TryParse(text, out value)) return true;
                if (int.TryParse(text, out var parsedNumber)) { value = parsedNumber != 0; return true; }
                break;
        }

        // Other kinds, such as null or objects, and unparsable strings report failure with value
        // false.
        value = false;
        return false;
    }
}
