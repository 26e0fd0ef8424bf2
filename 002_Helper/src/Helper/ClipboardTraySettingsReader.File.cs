using System.Text.Json;

namespace TalneLin.Helper;

internal static partial class ClipboardTraySettingsReader
{
    // tray.json as 001's TraySettingsStore writes it: { "ShowClipboardTrayBtn": true, ... }.
    public static bool TryLoad(string path, out bool showTray)
    {
        showTray = false;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(PropertyName, out var value) ||
                value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return false;
            }

            showTray = value.GetBoolean();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LogHelper.Warn(nameof(ClipboardTraySettingsReader), "Load tray settings failed: " + LogHelper.MaskMessage(ex.Message));
            return false;
        }
    }
}
