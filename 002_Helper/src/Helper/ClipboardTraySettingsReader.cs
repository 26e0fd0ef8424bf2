/*
 * Reports whether the clipboard tray button should show by resolving tray.json in the settings
 * folder and passing that path to the TryLoad overload that takes a path.
 */
using System.Text.Json;
using RenroRix.Common;

namespace TalneLin.Helper;

/// <summary>Reads the clipboard tray setting from tray.json.</summary>
internal static partial class ClipboardTraySettingsReader
{
    private const string PropertyName = "ShowClipboardTrayBtn";

    public static bool TryLoad(out bool showTray)
    {
        return TryLoad(AppDataPaths.GetSettingsFilePath("tray.json"), out showTray);
    }
}
