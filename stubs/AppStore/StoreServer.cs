// Stand-in for the app store's server that the ObdeLin plug-in (004_App) calls: the {code, data, msg} JSON
// POST endpoints under /api, each request's signed headers checked as the client signs them, and the
// installers under /files, served with HTTP Range. Its answers come from the catalog JSON named on its command
// line and from what the plug-in reports to it. Nothing is ever paid for: "my apps" (the apps the device owns)
// is always empty.
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AppStore;

public sealed class StoreServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly JsonObject _catalog;
    private readonly string _filesDir;
    private readonly object _lock = new object();
    private readonly List<JsonNode?> _events = new List<JsonNode?>();
    private JsonArray _devicePackages = new JsonArray();

    public string BaseUrl { get; }

    private StoreServer(string catalogPath, int port)
    {
        _catalog = JsonNode.Parse(File.ReadAllText(catalogPath))!.AsObject();
        _filesDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(catalogPath))!, "files");
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    public static StoreServer Start(string catalogPath, int port)
    {
        StoreServer server = new StoreServer(catalogPath, port);
        server._listener.Start();
        _ = Task.Run(server.AcceptLoop);
        return server;
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            string path = context.Request.Url!.AbsolutePath;
            if (context.Request.HttpMethod == "GET" && path.StartsWith("/files/"))
            {
                ServeFile(context, path.Substring("/files/".Length));
            }
            else if (context.Request.HttpMethod == "POST" && path.StartsWith("/api/"))
            {
                ServeApi(context, path.Substring("/api".Length));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }
        catch (Exception ex) when (ex is HttpListenerException || ex is IOException)
        {
            // the client went away
        }
        finally
        {
            try
            {
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    private void ServeFile(HttpListenerContext context, string name)
    {
        HttpListenerResponse response = context.Response;
        string file = Path.Combine(_filesDir, Path.GetFileName(Uri.UnescapeDataString(name)));
        if (!File.Exists(file))
        {
            response.StatusCode = 404;
            return;
        }
        byte[] data = File.ReadAllBytes(file);
        long start = 0;
        long end = data.Length - 1;
        string? range = context.Request.Headers["Range"];
        if (range != null && range.StartsWith("bytes="))
        {
            string[] parts = range.Substring("bytes=".Length).Split('-');
            start = long.Parse(parts[0]);
            if (parts.Length > 1 && parts[1].Length > 0)
            {
                end = Math.Min(long.Parse(parts[1]), end);
            }
            if (start >= data.Length || start > end)
            {
                response.StatusCode = 416;
                response.AddHeader("Content-Range", $"bytes */{data.Length}");
                return;
            }
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{end}/{data.Length}");
        }
        response.AddHeader("Accept-Ranges", "bytes");
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = end - start + 1;
        response.OutputStream.Write(data, (int)start, (int)(end - start + 1));
    }

    private void ServeApi(HttpListenerContext context, string endpoint)
    {
        string body;
        using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }
        JsonObject reply;
        if (!SignatureValid(context.Request.Headers))
        {
            context.Response.StatusCode = 401;
            reply = Reply(401, null, "bad signature");
        }
        else
        {
            JsonNode? input = null;
            try
            {
                input = body.Length == 0 ? null : JsonNode.Parse(body);
            }
            catch (JsonException)
            {
            }
            lock (_lock)
            {
                reply = Answer(endpoint, input);
            }
        }
        byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
    }

    // sign = md5(salt + "appKey" + appKey + "timestamp" + timestamp + "session" + session + salt), lower-case hex
    private bool SignatureValid(NameValueCollection headers)
    {
        string? appKey = headers["appKey"];
        string? timestamp = headers["timestamp"];
        string? session = headers["session"];
        string? sign = headers["sign"];
        if (appKey != (string?)_catalog["appKey"] || timestamp == null || session == null || sign == null)
        {
            return false;
        }
        string salt = (string)_catalog["salt"]!;
        string source = salt + "appKey" + appKey + "timestamp" + timestamp + "session" + session + salt;
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(source))) == sign;
    }

    private JsonObject Answer(string endpoint, JsonNode? input)
    {
        JsonObject? app;
        switch (endpoint)
        {
            case "/app/classify/list":
                return Ok(Copy("classifies"));
            case "/app/search/summary":
                return Ok(ToArray(Apps().Select(a => new JsonObject
                {
                    ["appId"] = a["appId"]!.ToString(),
                    ["appName"] = a["appName"]?.DeepClone(),
                    ["classifyName"] = ClassifyName(a),
                    ["iconImg"] = a["iconImg"]?.DeepClone()
                })));
            case "/app/search/history":
                return Ok(Copy("hotWords"));
            case "/app/search/hint":
                return Ok(Copy("hints"));
            case "/app/list":
                return Ok(new JsonObject { ["list"] = ToArray(Page(FindApps(input), input).Select(AppView)) });
            case "/app/list/package":
                List<string?> names = Strings(input?["packageNames"]);
                return Ok(new JsonObject { ["list"] = ToArray(Apps().Where(a => names.Contains((string?)a["appName"])).Select(AppView)) });
            case "/app/detail":
                app = FindApp(input);
                return app == null ? Reply(404, null, "app not found") : Ok(AppView(app));
            case "/app/download/info":
                app = FindApp(input);
                return app == null ? Reply(404, null, "app not found") : Ok(new JsonObject
                {
                    ["appId"] = app["appId"]!.DeepClone(),
                    ["downloadUrl"] = DownloadUrl(app),
                    ["providerAppId"] = app["appId"]!.ToString(),
                    ["fileName"] = app["file"]?.DeepClone()
                });
            case "/app/download/report":
                app = FindApp(input);
                if (app == null)
                {
                    return Reply(404, null, "app not found");
                }
                app["downloadNum"] = ((long?)app["downloadNum"] ?? 0) + 1;
                return Ok(DownloadUrl(app));
            case "/config/get":
                JsonNode? config = _catalog["configs"]?[(string?)input?["configNo"] ?? string.Empty];
                return config == null ? Reply(404, null, "no such config") : Ok(new JsonObject
                {
                    ["configNo"] = input!["configNo"]!.DeepClone(),
                    ["configValue"] = config.ToJsonString()
                });
            case "/app/device/report":
                _devicePackages = input as JsonArray ?? new JsonArray();
                return Ok(DeviceApps(_devicePackages));
            case "/app/update/check":
                return Ok(DeviceApps(input as JsonArray ?? new JsonArray()));
            case "/app/install/start":
            case "/app/install/finish":
                app = FindApp(input);
                if (app == null)
                {
                    return Reply(404, null, "app not found");
                }
                _events.Add(new JsonObject { ["endpoint"] = endpoint, ["request"] = input!.DeepClone() });
                return Ok(new JsonObject { ["list"] = new JsonArray(AppView(app)) });
            case "/client/upgrade/check":
                string latest = (string)_catalog["clientVersion"]!;
                return Ok(IsNewer(latest, (string?)input?["versionName"]) ? latest : null);
            case "/client/version":
                return Ok((string?)_catalog["clientVersion"]);
            case "/app/device/menu":
                return Ok(Copy("menus"));
            case "/page/list":
                return Ok(ToArray(Pages().Select(p => new JsonObject { ["appPageId"] = p["appPageId"]!.DeepClone() })));
            case "/page/detail":
                JsonObject? page = Pages().FirstOrDefault(p => (int?)p["appPageId"] == (int?)input?["appPageId"]);
                return page == null ? Reply(404, null, "page not found") : Ok(new JsonObject
                {
                    ["appPageId"] = page["appPageId"]!.DeepClone(),
                    ["content"] = PageContent(page).ToJsonString()
                });
            case "/keyword/list":
                string word = (string?)input?["keyWord"] ?? string.Empty;
                List<string?> words = Strings(_catalog["keywords"]).Where(k => k != null && k.Contains(word, StringComparison.OrdinalIgnoreCase)).ToList();
                return Ok(ToArray(Page(words, input).Select(k => JsonValue.Create(k))));
            case "/app/name/search":
                string name = (string?)input?["appName"] ?? string.Empty;
                return Ok(ToArray(Apps().Where(a => ((string?)a["appName"] ?? string.Empty).Contains(name, StringComparison.OrdinalIgnoreCase))
                    .Select(a => new JsonObject { ["appName"] = a["appName"]!.DeepClone() })));
            case "/event/report":
                _events.Add(input?.DeepClone());
                return Ok(_events.Count.ToString());
            case "/tag/list":
                return Ok(Copy("tags"));
            case "/tag/apps":
                return Ok(TagApps(input));
            default:
                return Reply(404, null, "unknown endpoint " + endpoint);
        }
    }

    private static JsonObject Ok(JsonNode? data)
    {
        return Reply(0, data, "ok");
    }

    private static JsonObject Reply(int code, JsonNode? data, string msg)
    {
        return new JsonObject { ["code"] = code, ["data"] = data, ["msg"] = msg };
    }

    private static JsonArray ToArray(IEnumerable<JsonNode?> nodes)
    {
        return new JsonArray(nodes.ToArray());
    }

    private static List<string?> Strings(JsonNode? node)
    {
        return node is JsonArray array ? array.Select(n => (string?)n).ToList() : new List<string?>();
    }

    private JsonNode? Copy(string key)
    {
        return _catalog[key]?.DeepClone();
    }

    private IEnumerable<JsonObject> Apps()
    {
        return _catalog["apps"]!.AsArray().Select(a => a!.AsObject());
    }

    private IEnumerable<JsonObject> Pages()
    {
        return (_catalog["pages"] as JsonArray ?? new JsonArray()).Select(p => p!.AsObject());
    }

    private JsonObject? FindApp(JsonNode? input)
    {
        long? id = (long?)input?["appId"];
        return Apps().FirstOrDefault(a => (long?)a["appId"] == id);
    }

    private string DownloadUrl(JsonObject app)
    {
        return BaseUrl + "files/" + Uri.EscapeDataString((string?)app["file"] ?? string.Empty);
    }

    private JsonObject AppView(JsonObject app)
    {
        JsonObject view = app.DeepClone().AsObject();
        view["downloadUrl"] = DownloadUrl(app);
        return view;
    }

    private JsonNode? ClassifyName(JsonObject app)
    {
        JsonNode? classify = (_catalog["classifies"] as JsonArray)?.FirstOrDefault(c => (int?)c?["appClassifyId"] == (int?)app["appClassifyId"]);
        return classify?["classifyName"]?.DeepClone();
    }

    // by ids, else by category (and name), else by name
    private List<JsonObject> FindApps(JsonNode? input)
    {
        if (input?["appIds"] is JsonArray ids)
        {
            return ids.Select(id => Apps().FirstOrDefault(a => (long?)a["appId"] == (long?)id)).OfType<JsonObject>().ToList();
        }
        int classify = (int?)input?["appClassifyId"] ?? 0;
        string name = (string?)input?["appName"] ?? string.Empty;
        return Apps().Where(a => (classify == 0 || (int?)a["appClassifyId"] == classify)
            && ((string?)a["appName"] ?? string.Empty).Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static IEnumerable<T> Page<T>(List<T> items, JsonNode? input)
    {
        int pageNum = Math.Max((int?)input?["pageNum"] ?? 1, 1);
        int pageSize = (int?)input?["pageSize"] ?? 0;
        return pageSize <= 0 ? items : items.Skip((pageNum - 1) * pageSize).Take(pageSize);
    }

    // the store's apps among the device's installed packages, with whether a newer version is out
    private JsonObject DeviceApps(JsonArray packages)
    {
        JsonArray deviceApps = new JsonArray();
        foreach (JsonNode? package in packages)
        {
            JsonObject? app = Apps().FirstOrDefault(a => (string?)a["appName"] == (string?)package?["packageName"]);
            if (app == null)
            {
                continue;
            }
            JsonObject view = AppView(app);
            view["versionLocalNo"] = package!["versionNo"]?.DeepClone();
            view["updateFlg"] = IsNewer((string?)app["versionNo"], (string?)package["versionNo"]) ? 1 : 0;
            deviceApps.Add(view);
        }
        return new JsonObject { ["deviceApps"] = deviceApps, ["myApps"] = new JsonArray(), ["fromServer"] = true };
    }

    private JsonArray PageContent(JsonObject page)
    {
        JsonArray content = new JsonArray();
        foreach (JsonNode? part in page["content"] as JsonArray ?? new JsonArray())
        {
            List<JsonObject> apps = FindApps(new JsonObject { ["appIds"] = part?["appIds"]?.DeepClone() });
            content.Add(new JsonObject
            {
                ["type"] = part?["type"]?.DeepClone(),
                ["data"] = new JsonObject { ["title"] = part?["title"]?.DeepClone(), ["appList"] = ToArray(apps.Select(AppView)) }
            });
        }
        return content;
    }

    // for each asked tag, its apps that the device has not installed yet
    private JsonArray TagApps(JsonNode? input)
    {
        List<string?> installed = Strings(input?["packageNames"]);
        JsonArray groups = new JsonArray();
        foreach (JsonNode? tagId in input?["useTagIds"] as JsonArray ?? new JsonArray())
        {
            JsonNode? tag = (_catalog["tags"] as JsonArray)?.FirstOrDefault(t => (int?)t?["useTagId"] == (int?)tagId);
            if (tag == null)
            {
                continue;
            }
            IEnumerable<JsonObject> apps = Apps().Where(a => Strings(a["tags"]).Contains(tag["tagName"]?.ToString())
                && !installed.Contains((string?)a["appName"]));
            groups.Add(new JsonObject
            {
                ["tagName"] = tag["tagName"]?.DeepClone(),
                ["tagTitle"] = tag["tagTitle"]?.DeepClone(),
                ["appList"] = ToArray(apps.Select(a => new JsonObject
                {
                    ["appId"] = a["appId"]!.DeepClone(),
                    ["appName"] = a["appName"]?.DeepClone(),
                    ["iconImg"] = a["iconImg"]?.DeepClone()
                }))
            });
        }
        return groups;
    }

    private static bool IsNewer(string? version, string? than)
    {
        if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(than))
        {
            return false;
        }
        int[] a = version.Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        int[] b = than.Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0;
            int y = i < b.Length ? b[i] : 0;
            if (x != y)
            {
                return x > y;
            }
        }
        return false;
    }
}
