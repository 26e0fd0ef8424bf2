using RenroRix.Settings;

namespace RenroRix.ControlCenter.Models;

/// <summary>
/// Keeps the Control Center's added buttons in a JSON file (default: ControlCenter/button_layout.json),
/// moving an older layout to the current version when it is read.
/// </summary>
public sealed class JsonButtonLayoutStore : IButtonLayoutStore
{
    private readonly string _configPath;
    private readonly object _gate = new();

    public JsonButtonLayoutStore(string? configPath)
    {
        _configPath = configPath ?? Path.Combine(Common.AppDataPaths.ControlCenterDirectory, "button_layout.json");
        SafeJsonFileStore.CleanupOrphanedTempFiles(_configPath);
    }

    public ButtonLayoutConfig Load()
    {
        lock (_gate)
        {
            var result = SafeJsonFileStore.Load<ButtonLayoutConfig>(_configPath);
            if (result.Status == FileLoadStatus.Ok)
            {
                var config = result.Value!;
                if (config.MigrateToCurrentVersion())
                {
                    SafeJsonFileStore.Save(_configPath, config);
                }

                return config;
            }

            if (result.Status == FileLoadStatus.Corrupted)
            {
                SafeJsonFileStore.Repair(_configPath, new ButtonLayoutConfig());
            }

            return new ButtonLayoutConfig();
        }
    }

    public Task<ButtonLayoutConfig> LoadAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(Load, cancellationToken);
    }

    public Task SaveAsync(ButtonLayoutConfig config, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            lock (_gate)
            {
                SafeJsonFileStore.Save(_configPath, config);
            }
        }, cancellationToken);
    }
}
