/*
 * Keeps the application's light or dark resource dictionary in line with the chosen theme mode.
 * ReloadAndApply reads the mode from theme.json in the settings folder and applies it.
 * RefreshSystemTheme reapplies only in System mode, where darkness follows the Windows app
 * setting. ApplyTheme keeps one merged theme dictionary at a time and swaps it only when darkness
 * changes. IsTrayDark follows the separate Windows system setting, whatever mode is chosen.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using RenroRix.Common;
using RenroRix.Themes;
using TalneLin.Helper;

namespace TalneLin.Themes
{
    internal sealed class ClipboardThemeManager
    {
        private const string PersonalizeRegistryKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        /// <summary>
        /// The dictionary this class last merged into the application resources, and the darkness
        /// it was loaded for. Both stay null until the first swap.
        /// </summary>
        private ResourceDictionary? _currentThemeDictionary;
        private bool? _currentIsDark;
        public ThemeType CurrentTheme { get; private set; } = ThemeType.System;
        public bool IsDark => CurrentTheme switch
        {
            ThemeType.Dark => true,
            ThemeType.Light => false,
            ThemeType.System => IsSystemAppModeDark(),
            _ => false
        };
        /// <summary>
        /// Reads SystemUsesLightTheme instead of AppsUseLightTheme, so it can differ from IsDark
        /// even in System mode.
        /// </summary>
        public bool IsTrayDark => IsSystemWindowsModeDark();

        public void ReloadAndApply()
        {
            ApplyTheme(LoadPersistedOrDefault());
        }

        public void RefreshSystemTheme()
        {
            if (CurrentTheme == ThemeType.System)
            {
                ApplyTheme(ThemeType.System);
            }
        }

        private void ApplyTheme(ThemeType theme)
        {
            // Set before IsDark is read, because IsDark is computed from it. This happens even if
            // the method returns early below.
            CurrentTheme = theme;
            var isDark = IsDark;
            // Switching from System to Dark while Windows apps are already dark keeps the loaded
            // dictionary, because darkness is unchanged.
            if (_currentThemeDictionary != null && _currentIsDark == isDark)
            {
                LogHelper.Debug(nameof(ClipboardThemeManager), $"Theme mode refreshed without resource swap: mode={theme}, isDark={isDark}");
                return;
            }

            var app = Application.Current;
            if (app == null)
            {
                LogHelper.Warn(nameof(ClipboardThemeManager), "ApplyTheme skipped: Application.Current is null");
                return;
            }

            // The old dictionary is removed before the new one is added, so only one theme
            // dictionary is merged at a time.
            if (_currentThemeDictionary != null)
            {
                app.Resources.MergedDictionaries.Remove(_currentThemeDictionary);
            }

            var source = new Uri(isDark ? "Themes/DarkTheme.xaml" : "Themes/LightTheme.xaml", UriKind.Relative);
            _currentThemeDictionary = new ResourceDictionary { Source = source };
            app.Resources.MergedDictionaries.Add(_currentThemeDictionary);
            _currentIsDark = isDark;
            LogHelper.Info(nameof(ClipboardThemeManager), $"Theme applied: mode={theme}, isDark={isDark}");
        }

        private static ThemeType LoadPersistedOrDefault()
        {
            var path = AppDataPaths.GetSettingsFilePath("theme.json");
            if (!File.Exists(path))
            {
                return ThemeType.System;
            }

            try
            {
                using var stream = File.OpenRead(path);
                var config = JsonSerializer.Deserialize<ThemeSettingsConfig>(stream);
                // Mode is matched case-insensitively, so {"Mode":"dark"} gives Dark. A missing
                // Mode, a null document or an unknown name gives System.
                return Enum.TryParse<ThemeType>(config?.Mode, true, out var theme) ? theme : ThemeType.System;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Only IO, access and JSON errors are caught here; other exception types reach the
                // caller.
                LogHelper.Warn(nameof(ClipboardThemeManager), "Load theme settings failed, fallback to System: " + LogHelper.MaskMessage(ex.Message), nameof(LoadPersistedOrDefault));
                return ThemeType.System;
            }
        }

        private static bool IsSystemAppModeDark()
        {
            // In high contrast the registry light/dark flags are ignored and the window background
            // colour decides.
            if (SystemParameters.HighContrast)
            {
                return IsSystemWindowColorDark();
            }

            // The default of 1 covers a missing value. A missing key yields null, and anything
            // other than the integer 0 counts as light.
            var value = Registry.GetValue(PersonalizeRegistryKey, "AppsUseLightTheme", 1);
            return value is int i && i == 0;
        }

        private static bool IsSystemWindowsModeDark()
        {
            if (SystemParameters.HighContrast)
            {
                return IsSystemWindowColorDark();
            }

            var value = Registry.GetValue(PersonalizeRegistryKey, "SystemUsesLightTheme", 1);
            return value is int i && i == 0;
        }

        private static bool IsSystemWindowColorDark()
        {
            var color = SystemColors.WindowColor;
            // Weighted luminance on channels from 0 to 255. White (255,255,255) gives 255 and is
            // light, black gives 0 and is dark, and mid-grey (128,128,128) gives 128, which is not
            // below 128 and so counts as light.
            var luminance = 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B;
            return luminance < 128;
        }

        private sealed class ThemeSettingsConfig
        {
            public string? Mode { get; set; }
        }
    }
}
