/*
 * Stores the theme mode as its enum name in a version-1 JSON file. Load returns ThemeType.System
 * when the file is missing, unreadable or corrupted, and a corrupted file is first rewritten with
 * Mode "System". Save and SaveAsync write the same payload. DeleteAsync removes the file, so the
 * next Load reports Missing and returns System.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenroRix.Settings
{
    public sealed class ThemeSettingsConfig
    {
        public int Version { get; set; } = 1;
        public string Mode { get; set; } = "System";
    }

    public sealed class ThemeSettingsStore : IThemeSettingsStore
    {
        private readonly string _configPath;

        public ThemeSettingsStore(string? configPath = null)
        {
            _configPath = configPath ?? GetDefaultConfigPath();
            SafeJsonFileStore.CleanupOrphanedTempFiles(_configPath);
        }

        /// <summary>
        /// Corrupted here includes a Mode that does not parse, such as an empty string. In that
        /// case the file is reset rather than kept.
        /// </summary>
        public Themes.ThemeType Load()
        {
            var result = SafeJsonFileStore.Load<ThemeSettingsConfig>(_configPath, Validate);
            if (result.Status == FileLoadStatus.Ok)
            {
                return Parse(result.Value!.Mode);
            }

            if (result.Status == FileLoadStatus.Corrupted)
            {
                SafeJsonFileStore.Repair(_configPath, new ThemeSettingsConfig());
            }

            return Themes.ThemeType.System;
        }

        public void Save(Themes.ThemeType theme)
        {
            SafeJsonFileStore.Save(_configPath, new ThemeSettingsConfig
            {
                Mode = theme.ToString()
            });
        }

        public Task SaveAsync(Themes.ThemeType theme, CancellationToken cancellationToken = default)
            => SafeJsonFileStore.SaveAsync(_configPath, new ThemeSettingsConfig
            {
                Mode = theme.ToString()
            }, cancellationToken);

        public Task DeleteAsync(CancellationToken cancellationToken = default)
            => SafeJsonFileStore.DeleteAsync(_configPath, cancellationToken);

        /// <summary>
        /// Only Mode is checked. Version is not compared, unlike the other settings stores.
        /// </summary>
        private static bool Validate(ThemeSettingsConfig config)
            => Enum.TryParse<Themes.ThemeType>(config.Mode, out _);

        /// <summary>
        /// Validate has already accepted the Mode on the Ok path, so the System fallback applies
        /// only if the two checks disagree.
        /// </summary>
        private static Themes.ThemeType Parse(string mode)
            => Enum.TryParse<Themes.ThemeType>(mode, out var theme) ? theme : Themes.ThemeType.System;

        private static string GetDefaultConfigPath()
            => Common.AppDataPaths.GetSettingsFilePath("theme.json");
    }
}
