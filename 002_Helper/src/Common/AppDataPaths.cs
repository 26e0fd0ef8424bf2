/*
 * Builds fixed per-user paths under the local application data folder. The root and its three
 * subdirectories are computed once when the type is initialized, and GetSettingsFilePath joins a
 * file name onto the settings directory.
 */
namespace RenroRix.Common;

internal static class AppDataPaths
{
    private const string CompanyDirectoryName = "MI";
    private const string ProductDirectoryName = "BratelixPCManager";

    /// <summary>
    /// Paths are only combined here; the directories are neither created nor checked for existence.
    /// </summary>
    internal static string RootDirectory { get; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        CompanyDirectoryName,
        ProductDirectoryName);

    internal static string SettingsDirectory { get; } = System.IO.Path.Combine(RootDirectory, "Settings");
    internal static string ControlCenterDirectory { get; } = System.IO.Path.Combine(RootDirectory, "ControlCenter");
    internal static string WebView2Directory { get; } = System.IO.Path.Combine(RootDirectory, "WebView2");

    internal static string GetSettingsFilePath(string fileName)
    {
        return System.IO.Path.Combine(SettingsDirectory, fileName);
    }
}
