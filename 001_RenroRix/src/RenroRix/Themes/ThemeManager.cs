using Microsoft.Win32;

namespace RenroRix.Themes;

/// <summary>
/// Follows the Windows app theme (Personalize\AppsUseLightTheme) and tells listeners when it turns dark or light.
/// </summary>
public sealed class ThemeManager
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static readonly Lazy<ThemeManager> _instance = new(() => new ThemeManager());

    private bool _isDark;

    private ThemeManager()
    {
        _isDark = ReadSystemIsDark();
        if (OperatingSystem.IsWindows())
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }
    }

    public static ThemeManager Instance => _instance.Value;

    public bool IsDark => _isDark;

    /// <summary>Raised with the new <see cref="IsDark"/> value.</summary>
    public event Action<bool>? ThemeChanged;

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category != UserPreferenceCategory.General)
        {
            return;
        }

        bool isDark = ReadSystemIsDark();
        if (isDark == _isDark)
        {
            return;
        }

        _isDark = isDark;
        ThemeChanged?.Invoke(isDark);
    }

    private static bool ReadSystemIsDark()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("AppsUseLightTheme") is int useLight && useLight == 0;
    }
}
