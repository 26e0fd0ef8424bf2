using System.Text.Json.Nodes;

namespace RenroRix.WebView;

/// <summary>
/// A persistent request to a business pipe subscribes to its callback events: it goes out once the callback
/// pipe is registered, and the host's bare acknowledgement ({code:0} without data) is not an event for the page.
/// </summary>
internal static class PersistentAckPolicy
{
    public static bool RequiresReadyCallback(string method, bool persistent)
    {
        return persistent && !method.StartsWith("smartshare.", StringComparison.Ordinal);
    }

    public static bool ShouldSuppress(string method, bool persistent, string response)
    {
        if (!persistent || method.StartsWith("smartshare.", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            return JsonNode.Parse(response) is JsonObject root
                && root["code"] is JsonValue code && code.TryGetValue<int>(out var value) && value == 0
                && root["data"] is null or JsonObject { Count: 0 };
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
