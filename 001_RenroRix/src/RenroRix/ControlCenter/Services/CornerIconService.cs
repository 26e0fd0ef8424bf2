using System;
using System.IO;
using System.Windows.Media;
using RenroRix.ControlCenter.Converters;

namespace RenroRix.ControlCenter.Services
{
    /// <summary>
    /// Loads the small corner icons (NFC badge, camera types) from ControlCenter/Assets/CornerIcons,
    /// recoloured for the theme as <see cref="BatteryIconService"/> does: black fills turn white in dark theme.
    /// </summary>
    public static class CornerIconService
    {
        public static ImageSource? Load(string fileName, bool isDark)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "CornerIcons", fileName);
            if (!File.Exists(path))
            {
                RenroRix.AppLog.Warn($"[CornerIconService] Icon not found: {RenroRix.AppLog.MaskPath(path)}");
                return null;
            }

            string svgContent = File.ReadAllText(path)
                .Replace("fill=\"black\"", isDark ? "fill=\"white\"" : "fill=\"black\"", StringComparison.OrdinalIgnoreCase);
            string cacheKey = "CornerIcon:" + (isDark ? "dark" : "light") + ":" + fileName;
            return SvgIconConverter.LoadFromContent(cacheKey, svgContent);
        }
    }
}
