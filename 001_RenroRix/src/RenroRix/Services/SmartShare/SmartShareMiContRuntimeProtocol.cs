/*
 * Reports whether an RPC response's unwrapped payload is an object whose "disabled" field is the
 * literal true. Malformed JSON throws from JsonDocument.Parse instead of returning false.
 */
using System.Text.Json;

namespace RenroRix.Services.SmartShare;

internal static class SmartShareMiContRuntimeProtocol
{
    public static bool IsDisabled(string responseJson)
    {
        using var document = JsonDocument.Parse(responseJson);
        var payload = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);
        return payload.ValueKind == JsonValueKind.Object &&
               payload.TryGetProperty("disabled", out var disabled) &&
               disabled.ValueKind == JsonValueKind.True;
    }
}
