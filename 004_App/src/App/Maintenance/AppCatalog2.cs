using ObdeLin;
using ObdeLin.Plugs;
using System.Collections.Generic;

namespace App.Maintenance {
    internal partial class AppNameTable {
        internal static List<PackageMenuInfo> AppEntries;

        internal static void LoadAppEntries() {
            string aps = AppQueryService.GetConfigValue();
            CacheManager.LogIfNotEmpty(Resources.StringTable.GetString396() + aps + Resources.StringTable.GetString397());
            if (string.IsNullOrEmpty(aps)) {
                AppEntries = AppQueryService.GetDeviceApps();
            } else {
                AppEntries = ParseAppEntries(aps, AppEntries);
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
