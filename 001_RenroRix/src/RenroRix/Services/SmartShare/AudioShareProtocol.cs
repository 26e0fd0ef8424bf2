using System.Text.Json;

namespace RenroRix.Services.SmartShare;

/// <summary>Payload of smartshare.audioShare.event.showAudioMsg.</summary>
internal static class AudioShareProtocol
{
    internal static string ReadDeviceName(JsonElement parameters) =>
        parameters.ValueKind == JsonValueKind.Object
        && parameters.TryGetProperty("deviceName", out JsonElement name)
        && name.ValueKind == JsonValueKind.String
            ? name.GetString() ?? string.Empty
            : string.Empty;
}
