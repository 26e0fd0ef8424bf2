/*
 * Builds per-user storage paths under the local application data folder: the root is computed
 * once, and the settings, control-center and WebView2 subfolders are derived from it.
 */
namespace RenroRix.Common;

internal static class AppDataPaths
{
    private const string CompanyDirectoryName = "MI";
    private const string ProductDirectoryName = "BratelixPCManager";

    /// <summary>
    /// Static initializers run in declaration order, so this must stay above the properties that
    /// combine with it, or they would see null.
    /// </summary>
    internal static string RootDirectory { get; } = BuildRootDirectory();

    internal static string SettingsDirectory { get; } = Path.Combine(RootDirectory, "Settings");

    internal static string ControlCenterDirectory { get; } =
        Path.Combine(RootDirectory, "ControlCenter");

    internal static string WebView2Directory { get; } = Path.Combine(RootDirectory, "WebView2");

    /// <summary>
    /// Only joins path strings and creates no directory; a rooted fileName replaces the settings
    /// directory entirely.
    /// </summary>
    internal static string GetSettingsFilePath(string fileName)
    {
        return Path.Combine(SettingsDirectory, fileName);
    }

    private static string BuildRootDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            CompanyDirectoryName,
            ProductDirectoryName);
    }
}
