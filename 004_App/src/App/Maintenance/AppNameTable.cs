/*
 * Fills the shared AppNameTable.AppEntries list, which OpenPath uses as a fallback. It prefers
 * entries parsed from a configuration string, falls back to the device's own app list, and as a
 * last resort uses an empty list, so the field is never null after LoadAppEntries.
 */
using ObdeLin;
using ObdeLin.Plugs;
using System.Collections.Generic;

namespace App.Maintenance {
    internal partial class AppNameTable {
        internal static List<PackageMenuInfo> AppEntries;

        internal static void LoadAppEntries() {
            string configJson = AppQueryService.GetConfigValue();
            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString396() + configJson + Resources.StringTable.GetString397());
            if (string.IsNullOrEmpty(configJson)) {
                AppEntries = AppQueryService.GetDeviceApps();
            } else {
                AppEntries = ParseAppEntries(configJson, AppEntries);
                if (AppEntries == null) {
                    AppEntries = AppQueryService.GetDeviceApps();
                }
            }
            if (AppEntries == null) {
                AppEntries = new List<PackageMenuInfo>();
            }
        }
    }
}
