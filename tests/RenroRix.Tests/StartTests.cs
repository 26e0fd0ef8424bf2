using RenroRix.Popups;
using RenroRix.Popups.Models;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;
using RenroRix.Startup;
using RenroRix.WebView;
using Xunit;

namespace RenroRix.Tests;

// The start's own decisions (App itself derives from Application and is not built here).
[Collection("PcHost")]
public class StartTests
{
    private const string Tv = MiracastTestRuntime.Tv;

    // A mutex belongs to the thread that took it: both instances start and end on one thread.
    [Fact]
    public Task TheFirstInstanceStays_ASecondHandsItsCommandLineOverAndExits() => Task.Run(() =>
    {
        using var first = SingleInstanceManager.Create();
        using var second = SingleInstanceManager.Create();

        Assert.True(StartupCommandLine.ClaimOrForwardAsync(first, [], _ => { }).GetAwaiter().GetResult());
        Assert.False(StartupCommandLine.ClaimOrForwardAsync(second, [StartupCommandLine.OpenClipboardSettings], _ => { }).GetAwaiter().GetResult());
    });

    [Fact]
    public void CommandLinesReachTheirHandlers()
    {
        var target = new RecordingTarget();

        StartupCommandLine.Dispatch(["--open-clipboard-settings"], "second-instance", target);
        StartupCommandLine.Dispatch([], "second-instance", target);
        StartupCommandLine.Dispatch(["--function-key-launch-failure=ResumeDefaultFunctionKey"], "startup", target);

        Assert.Equal([WebIntent.OpenSettingClipboard, WebIntent.None], target.Intents);
        Assert.Equal((FunctionKeyLaunchFailureType.ResumeDefaultFunctionKey, "startup"), target.Failure);
    }

    [Fact]
    public void MiracastModesMapByName_AndTheHostsQuestionsOpenTheirPopups()
    {
        Assert.Equal(
            [MiracastProjectionMode.Clone, MiracastProjectionMode.Window, MiracastProjectionMode.Extend],
            Enum.GetValues<MiracastModeType>().Select(MiracastPopupBridge.ToProjectionMode));
        Assert.Equal(PopupType.VerifyCode, MiracastPopupBridge.PopupFor(new MiracastStateChange(Tv, MiracastRuntimeState.Verifying)));
        Assert.Equal(PopupType.DriverUpdate, MiracastPopupBridge.PopupFor(
            new MiracastStateChange(Tv, MiracastRuntimeState.Failed, MiracastFailureReason.NeedUpdateDriver)));
        Assert.Null(MiracastPopupBridge.PopupFor(new MiracastStateChange(Tv, MiracastRuntimeState.Failed, MiracastFailureReason.NoDevice)));
    }

    [Fact]
    public async Task TheModePopupsChoiceStartsTheProjectionOnTheHost()
    {
        var runtime = MiracastTestRuntime.Create();
        runtime.Initialize();
        var connected = new TaskCompletionSource<MiracastStateChange>(TaskCreationOptions.RunContinuationsAsynchronously);
        runtime.StateChanged += change =>
        {
            if (change.State == MiracastRuntimeState.Connected) connected.TrySetResult(change);
        };
        try
        {
            Assert.True(await new MiracastPopupBridge(runtime).ConfirmModeAsync(Tv, MiracastModeType.Extend));

            var change = await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal((Tv, MiracastProjectionMode.Extend), (change.DeviceId, change.Mode));
        }
        finally
        {
            await SmartShareService.Instance.StopMiracastAsync();
            runtime.Shutdown();
        }
    }

    private sealed class RecordingTarget : IStartupCommandTarget
    {
        public List<WebIntent> Intents { get; } = [];

        public (FunctionKeyLaunchFailureType, string)? Failure { get; private set; }

        public Task<bool> OpenMainWindowIntentAsync(WebIntent intent, CancellationToken cancellationToken = default)
        {
            Intents.Add(intent);
            return Task.FromResult(true);
        }

        public void ShowFunctionKeyLaunchFailure(FunctionKeyLaunchFailureType failure, string source) => Failure = (failure, source);
    }
}
