using System.Text.Json.Nodes;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Services.SmartShare;
using Xunit;

namespace RenroRix.Tests;

[Collection("PcHost")]
public class ControlCenterServiceTests(PcHostFixture host)
{
    [Fact]
    public async Task EyeProtectionOfADynamicModelSetsItsType()
    {
        var service = new EyeProtectionService();
        var changes = new List<(bool, int?)>();
        service.StateChanged += (on, type) => changes.Add((on, type));

        Assert.Equal(EyeProtectionVersion.Dynamic, (await service.GetInfoAsync()).Version);
        var result = await service.SetDynamicStateAsync(true, 1);

        Assert.Equal((true, true, 1), (result.Success, result.IsEnabled, result.Type));
        Assert.Equal([(true, 1)], changes);
        Assert.True((await service.GetStateAsync(EyeProtectionVersion.Basic)).IsEnabled);
        Assert.Contains("\"on_off\":1", host.TakePush("register_eye_protection_change"));
    }

    [Fact]
    public async Task ScreenTouchSwitchesOff()
    {
        var service = new ScreenTouchService();

        Assert.True((await service.GetStateAsync()).IsEnabled);
        var result = await service.SetStateAsync(false);

        Assert.Equal((true, false), (result.Success, result.IsEnabled));
    }

    [Fact]
    public async Task PortraitCentringSetsAndFollowsTheHostsPush()
    {
        var service = new PortraitCenterService(new ControlCenterBusinessRpcService());
        var changes = new List<bool>();
        service.StateChanged += changes.Add;

        var result = await service.SetStateAsync(true);

        Assert.Equal((true, true, true), (result.Success, result.IsEnabled, service.CurrentState));
        Assert.True(service.HandleStateChanged(host.TakePush("register_center_portrait_change")));
        Assert.Equal([true], changes);
    }

    [Fact]
    public async Task NoiseSuppressionSetsModesAndTakesTheHostsPushes()
    {
        var service = NoiseSuppressionRpcService.Instance;

        Assert.True(await service.RefreshAsync());
        Assert.Equal((NsMicType.Single, false), (service.CurrentMicMode, service.SpeakerNsIsOn));
        Assert.True(await service.SetMicModeAsync(NsMicType.Multi));
        Assert.True(await service.ToggleSpeakerNoiseAsync(true));

        Assert.True(service.HandleMicrophoneNoiseStateChanged(host.TakePush("register_ai_noise_canceling_mode_change")));
        Assert.True(service.HandleSpeakerNoiseStateChanged(host.TakePush("register_spk_noise_canceling_mode_change")));
        Assert.True(await service.RefreshAsync());
        Assert.Equal((true, NsMicType.Multi, true), (service.MicNsIsOn, service.CurrentMicMode, service.SpeakerNsIsOn));
    }

    [Fact]
    public async Task PerformanceModeSwitchesAndConfirms()
    {
        var service = new PerformanceModeService(new ControlCenterBusinessRpcService());
        var changes = new List<PerformanceModeValue>();
        service.ModeChanged += changes.Add;

        Assert.Equal(PerformanceModeValue.Balance, await service.GetCurrentModeAsync());
        Assert.Equal((true, true), (await service.GetModernModesSupportAsync(), service.CachedSupportsModernModes));
        Assert.True(await service.GetAcPowerConnectedAsync());
        Assert.True(await service.GetFirstPowerSaveAsync());

        var refused = await service.SetModeAsync(PerformanceModeValue.Decepticon);
        var result = await service.SetModeAsync(PerformanceModeValue.LongBatteryLife);

        Assert.Equal((false, PerformanceModeSetFailure.DecepticonUnavailable), (refused.Succeeded, refused.Failure));
        Assert.Equal((true, PerformanceModeValue.LongBatteryLife), (result.Succeeded, result.ConfirmedMode));
        Assert.Equal([PerformanceModeValue.Balance, PerformanceModeValue.LongBatteryLife], changes);
        Assert.False(await service.GetFirstPowerSaveAsync());
    }

    [Fact]
    public async Task QuickActionEntriesReachTheBusinessService()
    {
        var rpc = new ControlCenterBusinessRpcService();

        Assert.True(await rpc.InvokeOkAsync("register_open_system_optimization"));
        Assert.True(await rpc.InvokeOkAsync("jump_system_accelerate"));
        Assert.False(await rpc.InvokeOkAsync("open_nothing"));
    }

    [Fact]
    public async Task EyeProtectionOfABasicModelSwitchesWithoutItsPage()
    {
        var service = new EyeProtectionService();
        var changes = new List<bool>();
        service.StateChanged += (on, _) => changes.Add(on);

        var result = await service.SetBasicStateAsync(true);

        Assert.Equal((true, true), (result.Success, result.IsEnabled));
        Assert.Equal([true], changes);
        Assert.Contains("\"on_off\":1", host.TakePush("register_eye_protection_change"));
    }

    [Fact]
    public async Task APadChosenInTheEdgeWindowIsConfirmedAndTheHostClosesTheWindow()
    {
        const string pad = "pd-81c07e45";
        var service = SmartShareService.Instance;
        var confirmed = new TaskCompletionSource<(string, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string, bool> onConfirmed = (deviceId, canStart) => confirmed.TrySetResult((deviceId, canStart));
        Action onClosed = () => closed.TrySetResult();
        service.MouseTriggerConfirmResult += onConfirmed;
        service.MouseTriggerWindowClose += onClosed;
        try
        {
            Assert.True(await service.ConfirmPadShareMouseAsync(pad));

            Assert.Equal((pad, true), await confirmed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            service.MouseTriggerConfirmResult -= onConfirmed;
            service.MouseTriggerWindowClose -= onClosed;
        }
    }

    [Fact]
    public void SystemEntriesAreOfferedOnEveryModel()
    {
        Assert.All(new[] { null, "TM2424" }, model => Assert.All(
            new[] { FunctionType.SystemOptimization, FunctionType.SystemAccelerate, FunctionType.PcCleaner },
            type => Assert.True(DeviceModelConfig.GetControlCenterFunctionConfig(model).Supports(type))));
    }
}

public class ControlCenterRulesTests
{
    [Fact]
    public async Task ButtonLayoutIsKeptAndAnOlderLayoutGainsScreenShot()
    {
        var store = new JsonButtonLayoutStore(Path.Combine(TestAppData.NewDir(), "layout.json"));
        await store.SaveAsync(new ButtonLayoutConfig { Version = 1, AddedButtons = ["EyeProtection"] });

        var loaded = store.Load();

        Assert.Equal(2, loaded.Version);
        Assert.Equal(["EyeProtection", "ScreenShot"], loaded.AddedButtons);
    }

    [Fact]
    public async Task PinningAFifthDeviceReplacesTheOldest()
    {
        var calls = new List<(string, bool)>();
        var states = new Dictionary<string, bool>();
        var coordinator = new DevicePinnedCoordinator((id, pinned, _) => { calls.Add((id, pinned)); return Task.FromResult(true); }, () => Task.CompletedTask);

        var result = await coordinator.ExecuteAsync("e", true, () => ["a", "b", "c", "d"], applied => states = new(applied));

        Assert.True(result.Succeeded);
        Assert.Equal(["a"], result.ReplacedDeviceIds);
        Assert.Equal([("a", false), ("e", true)], calls);
        Assert.Equal(new Dictionary<string, bool> { ["a"] = false, ["e"] = true }, states);
        Assert.Empty(DevicePinnedCoordinator.SelectDevicesToReplace("b", ["a", "b", "c", "d"]));
        Assert.Empty(DevicePinnedCoordinator.SelectDevicesToReplace("e", ["a", "b", "c"]));
    }

    [Fact]
    public async Task ARejectedPinRestoresTheReplacedDevice()
    {
        var calls = new List<(string, bool)>();
        var states = new Dictionary<string, bool>();
        var coordinator = new DevicePinnedCoordinator((id, pinned, _) => { calls.Add((id, pinned)); return Task.FromResult(id != "e"); }, () => Task.CompletedTask);

        var result = await coordinator.ExecuteAsync("e", true, () => ["a", "b", "c", "d"], applied => states = new(applied));

        Assert.Equal((false, DevicePinnedFailureStage.TargetUpdate, true), (result.Succeeded, result.FailureStage, result.RollbackSucceeded));
        Assert.Equal([("a", false), ("e", true), ("a", true)], calls);
        Assert.Equal(new Dictionary<string, bool> { ["a"] = true, ["e"] = false }, states);
    }

    [Fact]
    public void CameraExceptionToastsAreSuppressedForFiveSecondsPerExceptionAndDevice()
    {
        var deduplicator = new CameraExceptionToastDeduplicator(TimeSpan.FromSeconds(5));
        var start = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        Assert.False(deduplicator.ShouldSuppress(3, "Desk Camera", start));
        Assert.True(deduplicator.ShouldSuppress(3, " Desk Camera ", start.AddSeconds(4)));
        Assert.False(deduplicator.ShouldSuppress(3, "Phone", start.AddSeconds(4)));
        Assert.False(deduplicator.ShouldSuppress(21, "Desk Camera", start.AddSeconds(4)));
        Assert.False(deduplicator.ShouldSuppress(3, "Desk Camera", start.AddSeconds(5)));
    }

    [Fact]
    public void CameraException3OpensTheDeviceManagerAnd21IsAcknowledged()
    {
        var disabled = CameraExceptionNotificationPolicy.Resolve(3);
        var closed = CameraExceptionNotificationPolicy.Resolve(21);

        Assert.Equal((true, CameraExceptionNotificationButton.Confirm), (disabled.OpensDeviceManager, disabled.Button));
        Assert.Equal((false, CameraExceptionNotificationButton.GotIt), (closed.OpensDeviceManager, closed.Button));
    }

    [Fact]
    public void PerformanceModeOptionsAreRebuiltOnlyWhenTheVisibleModesChange()
    {
        var options = new[] { PerformanceModeValue.Silence, PerformanceModeValue.Intelligent, PerformanceModeValue.Decepticon }
            .Select(mode => new PerformanceModeOption(mode, mode.ToString()))
            .ToList();

        Assert.True(PerformanceModeOptionsDiff.MatchesVisibleModes(options, PerformanceModeMapping.GetVisibleModes("TM2424", false, true, true)));
        Assert.False(PerformanceModeOptionsDiff.MatchesVisibleModes(options, PerformanceModeMapping.GetVisibleModes("TM2424", false, true, false)));
        Assert.False(PerformanceModeOptionsDiff.MatchesVisibleModes(options[..2], PerformanceModeMapping.GetVisibleModes("TM2424", false, true, true)));
    }

    [Fact]
    public void AFailedRefreshKeepsTheShownModeOnlyOnce()
    {
        Assert.True(PerformanceModeRefreshPolicy.ShouldKeepPreviousOnFailure(true, 1));
        Assert.False(PerformanceModeRefreshPolicy.ShouldKeepPreviousOnFailure(true, 2));
        Assert.False(PerformanceModeRefreshPolicy.ShouldKeepPreviousOnFailure(false, 1));
    }

    [Fact]
    public async Task ParsersTurnErrorsIntoResults()
    {
        var unsupported = EyeProtectionProtocol.ParseState("""{"code":-32601,"message":"method not found: get_eye_protection"}""");
        Assert.Equal((false, null), (unsupported.IsSupported, unsupported.IsEnabled));
        var empty = EyeProtectionProtocol.ParseState("");
        Assert.Equal((true, "empty response"), (empty.IsSupported, empty.Error));
        Assert.False(EyeProtectionProtocol.ParseSet("""{"ok":false}""").Success);
        Assert.False(EyeProtectionProtocol.ParseSet("""{"data":{"on_off":1}}""").Success);
        Assert.StartsWith("response root must be object", PortraitCenterProtocol.ParseSetResponse("[1]").Error);
        Assert.False(PerformanceModeProtocol.TryParseMode("""{"code":1,"data":{"mode":2}}""", out _));
        Assert.False(PerformanceModeProtocol.TryParseMode("""{"code":0,"data":{"mode":7}}""", out _));
        Assert.False(ControlCenterBusinessRpcResponseParser.IsOkResponse("""{"ok":false,"method":"x","error":"Timeout"}"""));
        Assert.False(SmartShareProtocol.ParseOkResult("""{"result":true}"""));
        Assert.Null(PinnedDevicesProtocol.Parse("""{"version":"2","currentAccountId":"a","accounts":[]}"""));

        var screenTouch = new ScreenTouchService((method, _) => Task.FromResult(method == "get_screen_touch"
            ? """{"code":1,"message":"method not found"}"""
            : """{"code":0,"data":{"result":0}}"""));
        var rejected = await screenTouch.SetStateAsync(true);
        Assert.False((await screenTouch.GetStateAsync()).IsSupported);
        Assert.Equal((false, "result=0"), (rejected.Success, rejected.Error));
    }
}
