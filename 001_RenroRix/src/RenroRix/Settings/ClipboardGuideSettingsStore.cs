using System.Text.Json.Serialization;

namespace RenroRix.Settings
{
    public sealed class ClipboardGuideSettingsConfig
    {
        public int Version { get; set; } = 1;

        [JsonPropertyName("clipboard_guide_shown")]
        public bool GuideShown { get; set; }
    }

    public sealed class ClipboardGuideSettingsStore : IClipboardGuideSettingsStore
    {
        private readonly string _configPath;

        public ClipboardGuideSettingsStore(string? configPath = null)
        {
            _configPath = configPath ?? Common.AppDataPaths.GetSettingsFilePath("clipboard_guide.json");
            SafeJsonFileStore.CleanupOrphanedTempFiles(_configPath);
        }

        public bool LoadGuideShown()
        {
            var result = SafeJsonFileStore.Load<ClipboardGuideSettingsConfig>(_configPath);
            if (result.Status == FileLoadStatus.Corrupted)
            {
                SafeJsonFileStore.Repair(_configPath, new ClipboardGuideSettingsConfig());
            }

            return result.Status == FileLoadStatus.Ok && result.Value!.GuideShown;
        }

        public void SaveGuideShown()
            => SafeJsonFileStore.Save(_configPath, new ClipboardGuideSettingsConfig { GuideShown = true });
    }
}
