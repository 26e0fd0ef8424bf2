using System.Text.Json.Nodes;

namespace RenroRix.Services;

/// <summary>
/// download_app_store pushes {code, data:{progress}}: the download ends with a failure (code other than 0) or at
/// 100 percent, which also ends the page's subscription.
/// </summary>
internal static class AppStoreDownloadPolicy
{
    public static bool IsTerminal(string response)
    {
        try
        {
            if (JsonNode.Parse(response) is not JsonObject root || root["code"] is not JsonValue code || !code.TryGetValue<int>(out var value))
            {
                return false;
            }

            return value != 0
                || root["data"]?["progress"] is JsonValue progress && progress.TryGetValue<double>(out var percent) && percent >= 100;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}

/// <summary>download_replacement_assistant reports its progress as download_app_store does.</summary>
internal static class ReplacementAssistantDownloadPolicy
{
    public static bool IsTerminal(string response) => AppStoreDownloadPolicy.IsTerminal(response);
}
