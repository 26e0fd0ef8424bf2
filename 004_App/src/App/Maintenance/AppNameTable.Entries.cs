using System.Collections.Generic;

namespace App.Maintenance {
    internal partial class AppNameTable {
        /// <summary>
        /// 读取服务器配置的本地名称与商店包名的对照表，无法解析时返回 null
        /// </summary>
        internal static List<PackageMenuInfo> ParseAppEntries(string json, List<PackageMenuInfo> current) {
            return ApiClient.DeserializeJson(json, current ?? new List<PackageMenuInfo>()) as List<PackageMenuInfo>;
        }
    }
}
