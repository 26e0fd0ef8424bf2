using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using App.Maintenance;
using AppStore;
using ObdeLin.Plugs;
using Resources;
using Xunit;

namespace ObdeLin.Tests;

// The plug-in's store calls, made as PlugCSharp makes them, against the store stand-in on a free loopback port.
public sealed class StoreFixture : IDisposable
{
    internal readonly string CatalogPath = Path.Combine(AppContext.BaseDirectory, "catalog.json");
    internal readonly List<(int Code, string Message)> Errors = new List<(int, string)>();
    internal readonly StoreServer Server;

    public StoreFixture()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // the stand-in is on loopback: a proxy that the environment names must not stand between
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1");
        Server = StoreServer.Start(CatalogPath, port);
        // ApiClient reads the setting once, when it is first used
        Environment.SetEnvironmentVariable("OBDELIN_STORE_URL", Server.BaseUrl.TrimEnd('/'));
        Configure();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Configure()
    {
        ApiClient.Configure("test-device", (code, message) =>
        {
            lock (Errors)
            {
                Errors.Add((code, message));
            }
        });
    }

    public void Dispose()
    {
        Server.Dispose();
    }
}

public class StoreTests : IClassFixture<StoreFixture>
{
    private readonly StoreFixture _store;

    public StoreTests(StoreFixture store)
    {
        _store = store;
    }

    [Fact]
    public void SearchByName_GivesTheHostTheMatchingApps()
    {
        List<AppInfo> apps = Plug.ToAppInfoList(AppQueryService.SearchApps("zip", 1, 10));

        AppInfo app = Assert.Single(apps);
        Assert.Equal(102, app.appId);
        Assert.Equal("Sample Zip", app.appName);
        Assert.Equal("1.4.2", app.versionServerNo);
    }

    [Fact]
    public void Detail_GivesTheHostTheInstallerSettings()
    {
        AppInfo app = Plug.ToAppInfo(AppQueryService.GetAppDetail(101, true));

        Assert.Equal("Sample Notes", app.appName);
        Assert.Equal("Faster start", app.log);
        Assert.True(app.canInstallSilent);
        Assert.Equal("/S", app.instalLSilentParams);
    }

    [Fact]
    public void Requests_AreSignedOverAppKeyTimestampAndSession()
    {
        StringContent content = new StringContent("{}");
        ApiClient.ApplyHeaders(content, null);

        JsonNode catalog = JsonNode.Parse(File.ReadAllText(_store.CatalogPath))!;
        string salt = (string)catalog["salt"]!;
        string Header(string name) => content.Headers.GetValues(name).Single();
        string source = salt + "appKey" + Header("appKey") + "timestamp" + Header("timestamp") + "session" + Header("session") + salt;
        Assert.Equal((string)catalog["appKey"]!, Header("appKey"));
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(source))), Header("sign"));
        Assert.Equal("test-device", (string)JsonNode.Parse(Header("session"))!["cdd"]!);
        Assert.Equal("application/json", content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public void ErrorReply_IsReportedAndGivesNoApp()
    {
        StoreAppInfo app = AppQueryService.GetAppDetail(999, true);

        Assert.Null(app);
        lock (_store.Errors)
        {
            Assert.Contains((404, "app not found"), _store.Errors);
        }
    }

    [Fact]
    public void Download_ResumesThePartFileWithRange()
    {
        DownloadInfo info = AppQueryService.GetDownloadInfo(101);
        byte[] whole = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "files", info.FileName));
        string dir = Directory.CreateTempSubdirectory("obdelin-").FullName;
        string target = Path.Combine(dir, info.FileName);
        string part = target + StringTable.GetString100();
        File.WriteAllBytes(part, whole[..3000]);
        List<long> received = new List<long>();
        ManualResetEventSlim stopped = new ManualResetEventSlim();
        DownloadTask task = null!;
        task = new DownloadTask("Sample Notes", info.DownloadUrl, target, null, (name, bytes, percent, speed) =>
        {
            received.Add(bytes);
            if (percent == 100)
            {
                // stop before the part file is renamed into place: that step needs Windows Forms' Visual Basic
                task.Cancel();
            }
            if (bytes == -77)
            {
                stopped.Set();
            }
        });

        task.Start(true);

        Assert.True(stopped.Wait(TimeSpan.FromSeconds(20)));
        Assert.True(received.First(b => b > 0) > 3000);
        Assert.Equal(whole, File.ReadAllBytes(part));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Close_EndsWhenTheHistoryCannotBeSaved()
    {
        string dir = Directory.CreateTempSubdirectory("obdelin-").FullName;
        CacheManager.InitializePaths(dir);
        // a folder stands where the history file goes, so each save on close throws
        Directory.CreateDirectory(Path.Combine(dir, StringTable.GetString80()));
        ManualResetEventSlim closed = new ManualResetEventSlim();
        // what Initialize loads from a folder with no history yet (Initialize itself needs Windows Forms' Visual Basic)
        DownloadManager manager = new DownloadManager { cacheEntries = CacheManager.LoadHistory() };

        manager.Close(() => closed.Set());

        Assert.True(closed.Wait(TimeSpan.FromSeconds(20)));
        Directory.Delete(dir, true);
    }
}
