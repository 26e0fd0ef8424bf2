using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenroRix.Settings
{
    public sealed class TraySettingsStore : ITraySettingsStore
    {
        internal const string ClipboardTraySettingChangedEventName = "RenroRix_ClipboardTraySettingChanged";
        private readonly string _configPath;
        private readonly object _gate = new();

        public TraySettingsStore(string? configPath = null)
        {
            _configPath = configPath ?? Common.AppDataPaths.GetSettingsFilePath("tray.json");
            SafeJsonFileStore.CleanupOrphanedTempFiles(_configPath);
        }

        public bool LoadDoubleClickActivateWindow() => Load().DoubleClickActivateWindow;

        public Task SaveDoubleClickActivateWindowAsync(bool enabled, CancellationToken cancellationToken = default)
            => UpdateAsync(config => config.DoubleClickActivateWindow = enabled, cancellationToken);

        public bool LoadWebDebugMark() => Load().WebDebugMark;

        public bool LoadShowClipboardTrayBtn() => Load().ShowClipboardTrayBtn;

        public async Task SaveShowClipboardTrayBtnAsync(bool enabled, CancellationToken cancellationToken = default)
        {
            await UpdateAsync(config => config.ShowClipboardTrayBtn = enabled, cancellationToken).ConfigureAwait(false);
            SignalClipboardTraySettingChanged();
        }

        public async Task ResetClipboardTrayPrivacySettingAsync(CancellationToken cancellationToken = default)
        {
            var result = SafeJsonFileStore.Load<TraySettingsConfig>(_configPath);
            if (result.Status != FileLoadStatus.Ok || !result.Value!.ShowClipboardTrayBtn)
            {
                return;
            }

            await SaveShowClipboardTrayBtnAsync(false, cancellationToken).ConfigureAwait(false);
        }

        public bool LoadBooleanSetting(string name) => (bool)GetBooleanProperty(name).GetValue(Load())!;

        public Task SaveBooleanSettingAsync(string name, bool value, CancellationToken cancellationToken = default)
        {
            var property = GetBooleanProperty(name);
            return UpdateAsync(config => property.SetValue(config, value), cancellationToken);
        }

        private TraySettingsConfig Load()
        {
            var result = SafeJsonFileStore.Load<TraySettingsConfig>(_configPath);
            if (result.Status == FileLoadStatus.Ok)
            {
                return result.Value!;
            }

            if (result.Status == FileLoadStatus.Corrupted)
            {
                SafeJsonFileStore.Repair(_configPath, new TraySettingsConfig());
            }

            return new TraySettingsConfig();
        }

        private Task UpdateAsync(Action<TraySettingsConfig> update, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.Run(() =>
            {
                lock (_gate)
                {
                    var config = Load();
                    update(config);
                    SafeJsonFileStore.Save(_configPath, config);
                }
            }, cancellationToken);
        }

        private static System.Reflection.PropertyInfo GetBooleanProperty(string name)
        {
            var property = typeof(TraySettingsConfig).GetProperty(name);
            if (property == null || property.PropertyType != typeof(bool))
            {
                throw new ArgumentException($"Unknown tray setting: {name}", nameof(name));
            }

            return property;
        }

        // The clipboard helper (TalneLin) waits on this event and re-reads tray.json.
        private static void SignalClipboardTraySettingChanged()
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting(ClipboardTraySettingChangedEventName, out var eventHandle))
                {
                    using (eventHandle)
                    {
                        eventHandle.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[TraySettingsStore] signal clipboard tray event failed: {AppLog.MaskMessage(ex.Message)}");
            }
        }
    }
}
