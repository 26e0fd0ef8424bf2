using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;
using Xunit;

namespace RenroRix.Tests;

[Collection("PcHost")]
public class SmartShareTests
{
    private const string Phone = "ph-3f9a1c20";
    private const string Pad = "pd-81c07e45";
    private const string Tv = MiracastTestRuntime.Tv;
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly PcHostFixture _host;

    public SmartShareTests(PcHostFixture host)
    {
        _host = host;
    }

    [Fact]
    public async Task ConnectRegistersAndReadsTheDeviceList()
    {
        var service = SmartShareService.Instance;
        Assert.True(service.IsConnected);

        var devices = await service.GetDeviceCenterListAsync();

        Assert.Contains(devices, d => d.IdHash == Phone && d.Name == "Bratelix Phone 14");
        Assert.Contains(devices, d => d.IdHash == Tv);
    }

    [Fact]
    public async Task PinningComesBackAsTheListAndItsEvent()
    {
        var service = SmartShareService.Instance;
        var changed = new TaskCompletionSource<PinnedDevicesSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<PinnedDevicesSnapshot> onChanged = snapshot => changed.TrySetResult(snapshot);
        service.PinnedDevicesChanged += onChanged;
        try
        {
            Assert.True(await service.SetDevicePinnedAsync(Pad, true));

            var snapshot = await changed.Task.WaitAsync(Wait);
            Assert.Contains(snapshot.CurrentAccountDevices, d => d.DeviceId == Pad);
            Assert.Contains(Pad, service.GetPinnedDevices());
        }
        finally
        {
            service.PinnedDevicesChanged -= onChanged;
            await service.SetDevicePinnedAsync(Pad, false);
        }
    }

    [Fact]
    public async Task TheHostsUpdateEventsReachTheProgram()
    {
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string> onEvent = json =>
        {
            if (json.Contains("smartshare.update.event.downloadProgress")) received.TrySetResult(json);
        };
        SmartShareService.Instance.CallbackEventReceived += onEvent;
        try
        {
            _host.Control("event smartshare.update.event.downloadProgress {\"progress\":42}");

            Assert.Contains("42", await received.Task.WaitAsync(Wait));
        }
        finally
        {
            SmartShareService.Instance.CallbackEventReceived -= onEvent;
        }
    }

    [Fact]
    public async Task AWebMiracastStartMovesTheRuntimesState()
    {
        var runtime = MiracastTestRuntime.Create();
        runtime.Initialize();
        var states = new List<MiracastRuntimeState>();
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        runtime.StateChanged += change =>
        {
            states.Add(change.State);
            if (change.State == MiracastRuntimeState.Connected) connected.TrySetResult();
        };
        try
        {
            var result = await runtime.InvokeOperationResultRawAsync("smartshare.miracast.start", $"{{\"idhash\":\"{Tv}\",\"mode\":1}}");

            Assert.Contains("\"ok\":true", result);
            await connected.Task.WaitAsync(Wait);
            Assert.Equal(MiracastRuntimeState.Connecting, states[0]);
        }
        finally
        {
            await SmartShareService.Instance.StopMiracastAsync();
            runtime.Shutdown();
        }
    }

    [Fact]
    public async Task AnErrorReplyFailsTheMiracastOperation()
    {
        var runtime = MiracastTestRuntime.Create();
        var states = new List<MiracastRuntimeState>();
        runtime.StateChanged += change => states.Add(change.State);

        Assert.False(await runtime.StartOrSwitchAsync(MiracastTestRuntime.GoneTv, MiracastProjectionMode.Clone));

        Assert.Equal([MiracastRuntimeState.Connecting, MiracastRuntimeState.Failed], states);
    }
}

// Runs while no host stand-in is up (the PcHost collection has not started or has ended).
public class SmartShareWithoutHostTests
{
    [Fact]
    public async Task ARefusedConnectionBacksOff()
    {
        using var service = new SmartShareService();
        service.SetPrivacyAllowed(true);

        await Assert.ThrowsAsync<TimeoutException>(() => service.ConnectAsync(timeoutSeconds: 1));
        var backOff = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ConnectAsync(timeoutSeconds: 1));
        Assert.Contains("backing off", backOff.Message);
        Assert.Equal(SmartShareHostState.Faulted, service.CurrentHostState.State);
    }
}
