/*
 * Reads and writes the exit-confirmation flag as a version-1 JSON file through SafeJsonFileStore.
 * A corrupted file is rewritten with defaults. Any load that is not Ok gives true. The constructor
 * deletes temp files left by interrupted saves.
 */
using RenroRix.Common;

namespace RenroRix.Settings
{
    public sealed class ExitConfirmationSettingsConfig
    {
        public int Version { get; set; } = 1;
        public bool ShowConfirmation { get; set; } = true;
    }

    public sealed class ExitConfirmationSettingsStore : IExitConfirmationSettingsStore
    {
        private readonly string _configPath;

        public ExitConfirmationSettingsStore(string? configPath = null)
        {
            _configPath = configPath ?? GetDefaultConfigPath();
            SafeJsonFileStore.CleanupOrphanedTempFiles(_configPath);
        }

        /// <summary>
        /// Missing or unreadable files give true and are left untouched. Only a Corrupted result
        /// rewrites the file. System.Text.Json keeps initializer values for absent properties, so
        /// "{}" loads as Version 1 and true.
        /// </summary>
        public bool LoadShowConfirmation()
        {
            var result = SafeJsonFileStore.Load<ExitConfirmationSettingsConfig>(_configPath, Validate);
            if (result.Status == FileLoadStatus.Ok)
            {
                return result.Value!.ShowConfirmation;
            }

            if (result.Status == FileLoadStatus.Corrupted)
            {
                SafeJsonFileStore.Repair(_configPath, new ExitConfirmationSettingsConfig());
            }

            return true;
        }

        public void SaveShowConfirmation(bool enabled)
        {
            SafeJsonFileStore.Save(_configPath, new ExitConfirmationSettingsConfig
            {
                ShowConfirmation = enabled
            });
        }

        /// <summary>
        /// A file with "Version": 2 fails here, so Load reports Corrupted and the file is
        /// overwritten with version 1 defaults.
        /// </summary>
        private static bool Validate(ExitConfirmationSettingsConfig config)
            => config.Version == 1;

        private static string GetDefaultConfigPath()
            => AppDataPaths.GetSettingsFilePath("exit-confirmation.json");
    }
}
