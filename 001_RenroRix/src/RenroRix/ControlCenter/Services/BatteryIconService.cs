using System;
using System.IO;
using System.Windows.Media;
using RenroRix.ControlCenter.Converters;

namespace RenroRix.ControlCenter.Services
{
    /// <summary>
    /// Loads Battery_0_10.svg .. Battery_91_100.svg and Battery_Charging_0_10.svg .. Battery_Charging_91_100.svg.
    ///
    /// Theme detection:
    ///   Non-charging SVG: fill="black" fill-opacity="0.6"
    ///   Charging        SVG: fill="black" fill-opacity="0.7"
    ///   Dark  theme (isDark=true)  -> replace fill with white, opacity 0.7
    ///   Light theme (isDark=false) -> replace fill with black, opacity 0.6
    ///
    /// Cache key includes frame name + theme so dark/light variants are cached separately.
    /// </summary>
    public static class BatteryIconService
    {
        // Battery SVGs are stored in the shared CornerIcons/Battery folder.
        private const string BatteryAssetFolder = "Battery";
        /// <summary>
        /// Index is the bucket from Load, so entries must stay in ascending order, ten of them,
        /// matching ChargingFrames.
        /// </summary>
        private static readonly string[] NonChargingFrames = new[]
        {
            "Battery_0_10.svg",
            "Battery_11_20.svg",
            "Battery_21_30.svg",
            "Battery_31_40.svg",
            "Battery_41_50.svg",
            "Battery_51_60.svg",
            "Battery_61_70.svg",
            "Battery_71_80.svg",
            "Battery_81_90.svg",
            "Battery_91_100.svg",
        };

        private static readonly string[] ChargingFrames = new[]
        {
            "Battery_Charging_0_10.svg",
            "Battery_Charging_11_20.svg",
            "Battery_Charging_21_30.svg",
            "Battery_Charging_31_40.svg",
            "Battery_Charging_41_50.svg",
            "Battery_Charging_51_60.svg",
            "Battery_Charging_61_70.svg",
            "Battery_Charging_71_80.svg",
            "Battery_Charging_81_90.svg",
            "Battery_Charging_91_100.svg",
        };

        /// <summary>
        /// Return the correct battery SVG frame for the current battery state.
        /// </summary>
        /// <param name="batteryPercent">0-100.</param>
        /// <param name="isCharging">True when AC adapter is connected.</param>
        /// <param name="isDark">True when Windows is using dark theme - changes fill color.</param>
        public static ImageSource Load(int batteryPercent, bool isCharging, bool isDark)
        {
            // Value < 0 means battery data is unavailable - return null (empty icon).
            if (batteryPercent < 0)
                return null;

            // Clamping keeps the bucket at 9 or below, so a reading above 100 uses the last frame
            // instead of indexing past the array.
            int pct = Math.Clamp(batteryPercent, 0, 100);
            // Maps 1-10 to bucket 0, 11-20 to 1 and 91-100 to 9, with 0 folded into bucket 0. For
            // example, 10 gives (10-1)/10 = 0 and 11 gives 10/10 = 1.
            int bucket = pct == 0 ? 0 : (pct - 1) / 10;
            string frameName = isCharging ? ChargingFrames[bucket] : NonChargingFrames[bucket];

            string path = Path.Combine(
                AppContext.BaseDirectory, "ControlCenter", "Assets", "CornerIcons", BatteryAssetFolder, frameName
            );

            // A missing frame is logged and yields an empty icon rather than throwing.
            if (!File.Exists(path))
            {
                RenroRix.AppLog.Warn($"[BatteryIconService] Battery frame not found: {RenroRix.AppLog.MaskPath(path)}");
                return null;
            }

            string svgContent = ApplyThemeColors(File.ReadAllText(path), isDark);
            // The theme is part of the key because one frame yields two different SVG contents.
            // Without it, whichever variant loaded first would be served for both themes.
            string cacheKey = "BatteryIcon:" + (isDark ? "dark" : "light") + ":" + frameName;
            return SvgIconConverter.LoadFromContent(cacheKey, svgContent);
        }

        /// <summary>
        /// Replace fill and fill-opacity in raw SVG content based on theme.
        /// Dark theme  (isDark=true):  fill="white" fill-opacity="0.7"
        /// Light theme (isDark=false): fill="black" fill-opacity="0.6"
        /// </summary>
        private static string ApplyThemeColors(string svgContent, bool isDark)
        {
            // The target opacity is always 0.6 or 0.7, so running the second opacity replacement
            // over the first one's output never changes the result.
            string targetFill = isDark ? "white" : "black";
            string targetOpacity = isDark ? "0.7" : "0.6";

            // Both the 0.6 (non-charging) and 0.7 (charging) opacities are replaced,
            // so a single set of replacements covers every frame.
            return svgContent
                .Replace("fill=\"black\"",        $"fill=\"{targetFill}\"",    StringComparison.OrdinalIgnoreCase)
                .Replace("fill-opacity=\"0.6\"",  $"fill-opacity=\"{targetOpacity}\"", StringComparison.OrdinalIgnoreCase)
                .Replace("fill-opacity=\"0.7\"",  $"fill-opacity=\"{targetOpacity}\"", StringComparison.OrdinalIgnoreCase);
        }
    }
}
