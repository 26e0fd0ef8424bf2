using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using RenroRix.Services.SmartShare;
using Tests.Shared;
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
    private PcHostProcess? _host;

    public PcHostFixture()
    {
        _callback = new UiBusinessCallbackServer(json => _pushes.Add(JsonNode.Parse(json)!), "tests_business_callback");
    }

    public async Task InitializeAsync()
    {
        _host = await PcHostProcess.StartAsync();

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

    public void Control(string line) => _host!.Control(line);

    public Task DisposeAsync()
    {
        _callback.Dispose();
        _host?.Dispose();
        return Task.CompletedTask;
    }
}
