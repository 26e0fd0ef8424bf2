/*
 * Loads lists from a remote API and returns them synchronously. Each loader gets a token from
 * ApiClient.GetToken with the same string-table entry and then calls ApiClient.FetchList with its
 * own entry. It runs that fetch on a thread-pool task and blocks until the list arrives. The four
 * loaders differ only in the element type and the entry passed to FetchList.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Net.Http;

namespace App.Maintenance
{
    /// <summary>
    /// 获取功能请求
    /// </summary>
    internal class AppListLoader
    {
        /// <summary>
        /// 获取应用-页面列表
        /// </summary>
        /// <returns></returns>
        internal static List<AppClassify> LoadCategories()
        {
            string token = ApiClient.GetToken(Resources.StringTable.GetString12(), true);
            // Running the awaited fetch inside Task.Run keeps its continuation off the caller's
            // synchronization context, so the Wait below can block the calling thread without the
            // fetch needing that thread to finish.
            Task<List<AppClassify>> task = Task.Run(async () => await ApiClient.FetchList<AppClassify>(Resources.StringTable.GetString418(), token));
            // If FetchList throws, Wait rethrows the failure wrapped in an AggregateException, so
            // callers see that type rather than the original exception.
            task.Wait();
            return task.Result;
        }
    }

    /// <summary>
    /// 获取功能请求
    /// </summary>
    internal class SearchDataLoader
    {
        /// <summary>
        /// 获取应用- 综合搜索
        /// </summary>
        /// <returns></returns>
        internal static List<AppSummary> LoadAppSummaries()
        {
            string token = ApiClient.GetToken(Resources.StringTable.GetString12(), true);
            Task<List<AppSummary>> task = Task.Run(async () => await ApiClient.FetchList<AppSummary>(Resources.StringTable.GetString419(), token));
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// 获取应用-历史记录
        /// </summary>
        /// <returns></returns>
        internal static List<HotWord> LoadHotWords()
        {
            string token = ApiClient.GetToken(Resources.StringTable.GetString12(), true);
            Task<List<HotWord>> task = Task.Run(async () => await ApiClient.FetchList<HotWord>(Resources.StringTable.GetString420(), token));
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// 获取应用-推荐搜索
        /// </summary>
        /// <returns></returns>
        internal static List<SearchHint> LoadSearchHints()
        {
            string token = ApiClient.GetToken(Resources.StringTable.GetString12(), true);
            Task<List<SearchHint>> task = Task.Run(async () => await ApiClient.FetchList<SearchHint>(Resources.StringTable.GetString421(), token));
            task.Wait();
            return task.Result;
        }
    }
}
