using Microsoft.Win32;
using RenroRix.Settings;

namespace RenroRix.Themes;

/// <summary>
/// App theme state: the persisted mode (<c>theme.json</c>), the effective
/// light/dark value for app windows and for the tray icon, and a change event.
/// </summary>
public sealed class ThemeManager
{
    private const string PersonalizeRegistryKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private static readonly Lazy<ThemeManager> _instance = new(() => new ThemeManager(new ThemeSettingsStore()));
    private readonly IThemeSettingsStore _store;
    private bool _systemDark = IsSystemDark("AppsUseLightTheme");

    public static ThemeManager Instance => _instance.Value;

    /// <summary>Raised with the new effective <see cref="IsDark"/> value.</summary>
    public event Action<bool>? ThemeChanged;

    internal ThemeManager(IThemeSettingsStore store)
    {
        _store = store;
        CurrentTheme = store.Load();
    }

    public ThemeType CurrentTheme { get; private set; }

    public bool IsDark => CurrentTheme switch
    {
        ThemeType.Dark => true,
        ThemeType.Light => false,
        _ => IsSystemDark("AppsUseLightTheme")
    };

    public bool IsTrayDark => IsSystemDark("SystemUsesLightTheme");

    public void ApplyTheme(ThemeType theme)
    {
        CurrentTheme = theme;
        try
        {
            _store.Save(theme);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"[ThemeManager] save theme failed: {AppLog.MaskMessage(ex.Message)}");
        }

        var isDark = IsDark;
        AppLog.Info($"[ThemeManager] theme applied: mode={theme}, isDark={isDark}");
        ThemeChanged?.Invoke(isDark);
    }

    /// <summary>Windows' app theme may have changed: in the system mode <see cref="IsDark"/> follows it.</summary>
    public void RefreshSystemTheme()
    {
        var systemDark = IsSystemDark("AppsUseLightTheme");
        if (systemDark == _systemDark)
        {
            return;
        }

        _systemDark = systemDark;
        if (CurrentTheme == ThemeType.System)
        {
            AppLog.Info($"[ThemeManager] system theme changed: isDark={systemDark}");
            ThemeChanged?.Invoke(systemDark);
        }
    }

    private static bool IsSystemDark(string valueName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var value = Registry.GetValue(PersonalizeRegistryKey, valueName, 1);
        return value is int i && i == 0;
    }
}
