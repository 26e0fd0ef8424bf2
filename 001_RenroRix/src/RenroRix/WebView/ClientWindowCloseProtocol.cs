using System.Text.Json;

namespace RenroRix.WebView;

internal static class ClientWindowCloseProtocol
{
    /// <summary>close_client_window {is_closed: true|false|1|0}.</summary>
    public static ClientWindowCloseDecision ParseCloseClientWindow(JsonElement? parameters)
    {
        if (parameters is not { ValueKind: JsonValueKind.Object } element ||
            !element.TryGetProperty("is_closed", out var isClosed))
        {
            return ClientWindowCloseDecision.Invalid;
        }

        return isClosed.ValueKind switch
        {
            JsonValueKind.True => ClientWindowCloseDecision.CloseClient,
            JsonValueKind.False => ClientWindowCloseDecision.KeepOpen,
            JsonValueKind.Number when isClosed.TryGetInt32(out var value) && value is 0 or 1 =>
                value == 1 ? ClientWindowCloseDecision.CloseClient : ClientWindowCloseDecision.KeepOpen,
            _ => ClientWindowCloseDecision.Invalid
        };
    }
}
