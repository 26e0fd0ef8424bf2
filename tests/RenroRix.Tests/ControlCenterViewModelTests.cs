using System.Diagnostics;
using System.IO.Pipes;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.Services.SmartShare;
using Xunit;

namespace RenroRix.Tests;

// The flyout's view models that run without WPF: the car page and the subtitle program's switch. The flyout's own view
// model, the device-centre list and the phone, pad and TV pages load WPF types as they are built, so they don't run here.
[Collection("PcHost")]
public class ControlCenterViewModelTests(PcHostFixture host)
{
    [Fact]
    public async Task CarPageShowsAndSetsTheHostsAutoConnectSwitch()
    {
        _ = host;
        Assert.True(await SmartShareService.Instance.SetAutoConnectCarAsync(true));
        var car = new DeviceModel { Id = "car-5d2e9b10", DeviceType = DeviceType.Car };
        using var page = new CarDeviceViewModel(car);

        await Until(() => Task.FromResult(car.IsAutoConnectCarEnabled));
        car.IsAutoConnectCarEnabled = false;

        await Until(async () => !await SmartShareService.Instance.GetAutoConnectCarAsync());
    }

    [Fact]
    public async Task SubtitleProgramIsStartedFromTheProgramFolderAndStoppedByTheExitLineOnItsPipe()
    {
        var service = new SubtitleTranscriptionService();
        var states = new List<bool>();
        service.RunningStateChanged += running => { lock (states) states.Add(running); };
        Assert.False((await service.StartAsync()).Success);

        var program = Path.Combine(TestAppData.NewDir(), "SubtitleTranscription");
        File.Copy("/bin/sleep", program);
        using var process = Process.Start(program, "30");
        try
        {
            await using var pipe = new NamedPipeServerStream("SubtitleTranscriptionLocalServer", PipeDirection.In);
            await Until(() => Task.FromResult(service.RefreshRunningState()));

            var stop = service.StopAsync();
            await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("Exit", await new StreamReader(pipe).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
            process.Kill();

            Assert.True((await stop.WaitAsync(TimeSpan.FromSeconds(10))).Success);
            lock (states) Assert.Equal([true, false], states);
        }
        finally
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(await condition());
    }
}
