/*
 * Tracks whether the control center has been shown, stored as a version-1 JSON file. Anything
 * other than an Ok load counts as not shown. Corrupted files are reset to defaults.
 */
using RenroRix.Common;

namespace RenroRix.Settings
{
    public sealed class FirstLaunchSettingsConfig
    {
        public int Version { get; set; } = 1;
        public bool ControlCenterShown { get; set; }
    }

    public sealed class FirstLaunchSettingsStore : IFirstLaunchSettingsStore
    {
        private readonly string _configPath;

        public FirstLaunchSettingsStore(string? configPath = null)
        {
            _configPath = configPath ?? GetDefaultConfigPath();
            SafeJsonFileStore.CleanupOrphanedTempFiles(_configPath);
        }

        public bool LoadControlCenterShown()
        {
            var result = SafeJsonFileStore.Load<FirstLaunchSettingsConfig>(_configPath, Validate);
            if (result.Status == FileLoadStatus.Ok)
            {
                return result.Value!.ControlCenterShown;
            }

            if (result.Status == FileLoadStatus.Corrupted)
            {
                SafeJsonFileStore.Repair(_configPath, new FirstLaunchSettingsConfig());
            }

            // A Missing, ReadFailed or repaired file all return false, so the first-launch path
            // runs again in each of those cases.
            return false;
        }

        /// <summary>
        /// Always writes true. This class cannot write the flag back to false.
        /// </summary>
        public void SaveControlCenterShown()
        {
            SafeJsonFileStore.Save(_configPath, new FirstLaunchSettingsConfig
            {
                ControlCenterShown = true
            });
        }

        private static bool Validate(FirstLaunchSettingsConfig config)
            => config.Version == 1;

        private static string GetDefaultConfigPath()
            => AppDataPaths.GetSettingsFilePath("first-launch.json");
    }
}
