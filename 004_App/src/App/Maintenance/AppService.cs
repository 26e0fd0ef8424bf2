using Resources;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace App.Maintenance;

internal class AppService
{
    internal delegate void AppListCallback(List<StoreAppInfo> apps);

    internal static List<AppPage> GetAppList()
    {
        var token = ApiClient.GetToken(StringTable.GetString12(), true);
        var loader = new AppListLoader();
        loader.Token = token;
        var task = Task.Run(loader.LoadApps);
        task.Wait();
        return task.Result;
    }

    internal static List<string> GetKeywords(string keyword)
    {
        return keyword == null || keyword.Length == 0 ? GetDefaultKeywords() : SearchAppNames(keyword);
    }

    private static List<string> GetDefaultKeywords()
    {
        KeywordLoader loader = new KeywordLoader();
        loader.Body = ApiClient.SerializeJson(new KeywordSearchRequest()
        {
            KeyWord = StringTable.GetString12(),
            PageNum = 1,
            PageSize = 6
        });
        Task<List<string>> task = Task.Run(loader.LoadKeywords);
        task.Wait();
        return task.Result;
    }

    internal static List<string> SearchAppNames(string appName)
    {
        AppNameSearcher searcher = new AppNameSearcher();
        searcher.Body = ApiClient.SerializeJson(new AppNameRequest()
        {
            AppName = appName
        });
        var task = Task.Run(searcher.SearchApps);
        task.Wait();
        var list = task.Result;
        var names = new List<string>();
        if (list == null || list.Count == 0)
        {
            return names;
        }

        var last = ((list.Count > 6) ? 6 : list.Count);
        last--;
        for (var i = 0; i <= last; i++)
        {
            names.Add(list[i].AppName);
        }

        return names;
    }

    internal static string SendEvent(int category, int operation, string tag)
    {
        EventRequest request = new EventRequest();
        request.Category = category;
        request.Operation = operation;
        request.Tag = tag;
        EventSender sender = new EventSender();
        sender.Body = ApiClient.SerializeJson(request);
        var task = Task.Run(sender.SendEventTag);
        task.Wait();
        return task.Result;
    }

    internal static string GetVersionName()
    {
        VersionRequest request = new VersionRequest();
        request.VersionName = AppConstants.ValueSeven;
        VersionFetcher fetcher = new VersionFetcher();
        fetcher.Body = ApiClient.SerializeJson(request);
        Task<string> task = Task.Run(fetcher.GetVersion);
        task.Wait();
        return task.Result;
    }

    internal static List<ResponseEnvelope> GetPageApps(int pageId, AppListCallback callback)
    {
        Console.WriteLine(StringTable.GetString182() + DateTime.Now.ToString(StringTable.GetString183()));
        List<ResponseEnvelope> list = new List<ResponseEnvelope>();
        PageRequest request = new PageRequest();
        request.PageId = pageId;
        PageFetcher fetcher = new PageFetcher();
        fetcher.Body = ApiClient.SerializeJson(request);
        Task<AppPage> task = Task.Run(fetcher.FetchPage);
        task.Wait();
        AppPage result = task.Result;
        if (result == null)
        {
            return list;
        }

        if (string.IsNullOrEmpty(result.Content))
        {
            return list;
        }

        if (ApiClient.DeserializeJson(result.Content, list) is not List<ResponseEnvelope> envelopes)
        {
            return list;
        }

        foreach (ResponseEnvelope item in envelopes)
        {
            if (!string.IsNullOrEmpty(item.Type) && item.Type.Equals(StringTable.GetString184()) && item.DataField != null &&
                item.DataField.AppList != null)
            {
                callback(item.DataField.AppList);
            }
        }

        Console.WriteLine(StringTable.GetString185() + DateTime.Now.ToString(StringTable.GetString183()));
        return envelopes;
    }

    internal static List<TagBanner> GetAppTags()
    {
        VersionRequest request = new VersionRequest();
        request.VersionName = AppConstants.ValueSeven;
        TagListFetcher fetcher = new TagListFetcher();
        fetcher.Body = ApiClient.SerializeJson(request);
        Task<List<TagBanner>> task = Task.Run(fetcher.FetchTags);
        task.Wait();
        return task.Result;
    }

    internal static List<TagGroup> GetTagApps(List<string> packageNames, List<int> tagIds)
    {
        TagAppFetcher fetcher = new TagAppFetcher();
        TagQueryRequest request = new TagQueryRequest();
        request.PackageNames = packageNames;
        request.UseTagIds = tagIds;
        fetcher.Body = ApiClient.SerializeJson(request);
        Task<List<TagGroup>> task = Task.Run(fetcher.FetchTagApps);
        task.Wait();
        return task.Result;
    }

    private sealed class AppListLoader
    {
        public string Token;

        internal Task<List<AppPage>> LoadApps()
        {
            return ApiClient.FetchList<AppPage>(StringTable.GetString436(), Token);
        }
    }

    private sealed class KeywordLoader
    {
        public string Body;

        internal Task<List<string>> LoadKeywords()
        {
            return ApiClient.FetchList<string>(StringTable.GetString437(), Body);
        }
    }

    private sealed class AppNameSearcher
    {
        public string Body;

        internal Task<List<AppNameResult>> SearchApps()
        {
            return ApiClient.FetchList<AppNameResult>(StringTable.GetString438(), Body);
        }
    }

    private sealed class EventSender
    {
        public string Body;

        internal Task<string> SendEventTag()
        {
            return ApiClient.FetchItem<string>(StringTable.GetString439(), Body, true);
        }
    }

    private sealed class VersionFetcher
    {
        public string Body;

        internal Task<string> GetVersion()
        {
            return ApiClient.FetchItem<string>(StringTable.GetString440(), Body, true);
        }
    }

    private sealed class PageFetcher
    {
        public string Body;

        internal Task<AppPage> FetchPage()
        {
            return ApiClient.FetchItem<AppPage>(StringTable.GetString441(), Body, true);
        }
    }

    private sealed class TagListFetcher
    {
        public string Body;

        internal Task<List<TagBanner>> FetchTags()
        {
            return ApiClient.FetchList<TagBanner>(StringTable.GetString442(), Body);
        }
    }

    private sealed class TagAppFetcher
    {
        public string Body;

        internal Task<List<TagGroup>> FetchTagApps()
        {
            return ApiClient.FetchList<TagGroup>(StringTable.GetString443(), Body);
        }
    }
}
