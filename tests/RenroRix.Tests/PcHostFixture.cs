using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using RenroRix.Services.SmartShare;
using Xunit;

// One host stand-in at a time: its pipes have fixed names in the test process's TMPDIR.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenroRix.Tests;

[CollectionDefinition("PcHost")]
public sealed class PcHostCollection : ICollectionFixture<PcHostFixture>;

// Starts stubs/PcHost on a copy of stubs/PcHost/state.sample.json, connects SmartShareService to it and registers a
// callback pipe of its own for the business service's register_* pushes.
public sealed class PcHostFixture : IAsyncLifetime
{
    private readonly BlockingCollection<JsonNode> _pushes = new();
    private readonly UiBusinessCallbackServer _callback;
    private Process? _host;

    public PcHostFixture()
    {
        _callback = new UiBusinessCallbackServer(json => _pushes.Add(JsonNode.Parse(json)!), "tests_business_callback");
    }

    public async Task InitializeAsync()
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = testBin.Parent!.Name;
        var root = testBin;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "PcHost")))
        {
            root = root.Parent!;
        }

        var pcHost = Path.Combine(root.FullName, "stubs", "PcHost");
        var state = Path.Combine(TestAppData.NewDir(), "state.json");
        File.Copy(Path.Combine(pcHost, "state.sample.json"), state);
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(pcHost, "bin", configuration, "net10.0", "PcHost.dll"), state },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        _host = Process.Start(start)!;
        _host.ErrorDataReceived += (_, _) => { };
        _host.BeginErrorReadLine();
        var ready = await _host.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("ready", ready);

        SmartShareService.Instance.SetPrivacyAllowed(true);
        await SmartShareService.Instance.ConnectAsync(timeoutSeconds: 10);

        _callback.Start();
        using var rpc = new UiBusinessRpcClient();
        await rpc.InvokeAsync(JsonRpcRequest.Create("smartshare.callback.register", new JsonObject
        {
            ["clientId"] = "tests",
            ["protocol"] = "thrift",
            ["endpoint"] = _callback.Endpoint,
            ["subscriptions"] = new JsonArray("register_*")
        }));
    }

    // The body ({code, data}) of the next push of the event.
    public string TakePush(string eventName)
    {
        while (_pushes.TryTake(out var push, TimeSpan.FromSeconds(10)))
        {
            if ((string?)push["method"] == eventName)
            {
                return push["params"]!.ToJsonString();
            }
        }

        throw new TimeoutException("no push of " + eventName);
    }

    // A control line to the stand-in: `event <method> <json>` or `device <json>`.
    public Task SendAsync(string line) => _host!.StandardInput.WriteLineAsync(line);

    public Task DisposeAsync()
    {
        _callback.Dispose();
        _host?.Kill(entireProcessTree: true);
        _host?.WaitForExit(5000);
        _host?.Dispose();
        return Task.CompletedTask;
    }
}
