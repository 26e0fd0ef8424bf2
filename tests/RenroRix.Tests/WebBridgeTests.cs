using System.Text.Json;
using RenroRix.Services;
using RenroRix.Services.SmartShare;
using RenroRix.Settings;
using RenroRix.WebView;
using Xunit;

namespace RenroRix.Tests;

[Collection("PcHost")]
public class WebBridgeTests
{
    private static Task<string> Business(string method, string json, CancellationToken token)
    {
        var client = new UiBusinessRpcClient("mi_pc_business_thrift");
        return client.InvokeJsonAsync(method, json, token).ContinueWith(t => { client.Dispose(); return t.Result; }, TaskScheduler.Default);
    }

    [Fact]
    public void Subscriptions_RepeatUntilCancelled_OneShotsAnswerOnce_WildcardsMatch()
    {
        var callbacks = new JsCallbackManager();
        callbacks.Add("register_login_changed", 1, true);
        callbacks.Add("get_rubbish_detail", 2, false);
        callbacks.Add("smartshare.deviceCenter.event.*", 3, true);

        Assert.True(callbacks.GetId("register_login_changed", out var first));
        Assert.True(callbacks.GetId("register_login_changed", out var again));
        Assert.Equal([1L], first!);
        Assert.Equal([1L], again!);
        Assert.True(callbacks.GetId("get_rubbish_detail", out _));
        Assert.False(callbacks.GetId("get_rubbish_detail", out _));
        Assert.True(callbacks.GetId("smartshare.deviceCenter.event.devicesChanged", out var wildcard));
        Assert.Equal([3L], wildcard!);

        Assert.True(callbacks.RemoveId(1)); // mode 1: cancel
        Assert.False(callbacks.GetId("register_login_changed", out _));
    }

    [Fact]
    public void Privacy_OnlyTheTrustedOriginMayAnswer_AndAcceptOnlyFromTheConsentWindow()
    {
        var gate = new PrivacyAuthorizationGate();
        gate.SetTrustedOrigin("https://app.bratelix.local/index.html");

        Assert.False(gate.TryAuthorizeUpdate("https://evil.example/", true, currentlyAccepted: false));
        Assert.False(gate.TryAuthorizeUpdate("https://app.bratelix.local/home", true, currentlyAccepted: false));
        gate.OpenInitialConsentWindow();
        Assert.False(gate.TryAuthorizeUpdate(null, true, currentlyAccepted: false));
        Assert.True(gate.TryAuthorizeUpdate("https://app.bratelix.local/home", true, currentlyAccepted: false));
        Assert.False(gate.TryAuthorizeUpdate("https://app.bratelix.local/home", true, currentlyAccepted: false));
        Assert.True(gate.TryAuthorizeUpdate("https://app.bratelix.local/", false, currentlyAccepted: true));

        Assert.True(gate.TryBeginWithdrawal() && !gate.TryBeginWithdrawal());
        Assert.True(gate.CancelWithdrawal());
        Assert.True(gate.CompleteWithdrawal());
        gate.EndWithdrawal();
        Assert.False(gate.CancelWithdrawal());
        Assert.True(PrivacyRpcAuthorization.IsInternalMethod("privacy.accept"));
        Assert.False(PrivacyRpcAuthorization.IsInternalMethod("set_privacy_enabled"));
    }

    [Fact]
    public async Task Privacy_AnswerIsKeptByTheBusinessService()
    {
        var registry = new MemoryPrivacyRegistry();
        var store = new PrivacySettingsStore(new PrivacyRpcAuthorization(Business), registry: registry);
        Assert.False(await store.RefreshAsync());
        Assert.False(store.IsBusinessAllowed());

        Assert.True(await store.SetAcceptedAsync(true));
        Assert.True(store.IsBusinessAllowed());
        Assert.Equal(PrivacySettingsStore.PrivacyVersion, registry.Values["AcceptPrivacyVersion"]);
        Assert.True(await new PrivacySettingsStore(new PrivacyRpcAuthorization(Business), registry: new MemoryPrivacyRegistry()).RefreshAsync());
        Assert.True(await store.CanWithdrawAsync());

        Assert.True(await store.SetAcceptedAsync(false));
        Assert.False(await store.RefreshAsync());
    }

    [Fact]
    public void CloseHandshake_RequestWaitsForASubscriber_AndTheAnswerEndsIt()
    {
        var handshake = new ClientWindowCloseHandshake();
        handshake.RequestClose();
        handshake.MarkNotificationResult(false);
        Assert.True(handshake.SubscriberRegistered());
        handshake.MarkNotificationResult(true);
        Assert.False(handshake.SubscriberRegistered());
        handshake.SubscriptionsCleared();
        Assert.True(handshake.SubscriberRegistered());
        handshake.RejectClose();
        Assert.False(handshake.SubscriberRegistered());

        Assert.Equal(ClientWindowCloseDecision.CloseClient, Parse("""{"is_closed":true}"""));
        Assert.Equal(ClientWindowCloseDecision.KeepOpen, Parse("""{"is_closed":0}"""));
        Assert.Equal(ClientWindowCloseDecision.Invalid, Parse("""{"is_closed":"yes"}"""));
        Assert.Equal(ClientWindowCloseDecision.Invalid, ClientWindowCloseProtocol.ParseCloseClientWindow(null));
    }

    [Fact]
    public async Task Account_LoginAndLogoutThroughTheBusinessService_AndTheHostsLoginEvent()
    {
        var account = AccountService.Instance;
        Assert.False((await account.GetLoginInfoAsync())!.IsLoggedIn);

        var login = await account.RequestLoginAsync();
        Assert.Equal((true, "Lin", "1001"), (login!.IsLoggedIn, login.Nickname, login.UserId));
        Assert.True(await account.RequestLogoutAsync());
        Assert.False(account.IsLoggedIn);

        LoginInfo? pushed = null;
        account.LoginStateChanged += info => pushed = info;
        account.HandleLoginStateChanged("""{"code":0,"data":{"is_login":1,"user_name":"Lin","user_id":"1001"}}""");
        Assert.True(pushed!.IsLoggedIn && account.IsLoggedIn);
        Assert.Null(AccountLogoutResponseProtocol.Parse("""{"code":0,"data":{"is_login":1}}"""));
        Assert.Null(AccountLogoutResponseProtocol.Parse("""{"code":5}"""));
    }

    [Fact]
    public void OsdSwitch_SetIsStoredAndPublishedOnlyWhenItChanges()
    {
        var registry = new MemoryOsdRegistry();
        var handler = new OsdSwitchRequestHandler(new OsdSwitchStore(registry));
        var published = new List<bool>();

        Assert.True(handler.Register(persistent: true));
        Assert.False(handler.SetEnabled(0, published.Add));
        Assert.False(handler.SetEnabled(0, published.Add));
        Assert.Equal([false], published);
        Assert.Equal(0, registry.Value);
        Assert.ThrowsAny<ArgumentException>(() => handler.SetEnabled(2, published.Add));
    }

    [Fact]
    public void PersistentRequest_WaitsForTheCallbackPipe_AndItsBareAckIsNoEvent()
    {
        Assert.True(PersistentAckPolicy.RequiresReadyCallback("register_login_changed", persistent: true));
        Assert.False(PersistentAckPolicy.RequiresReadyCallback("smartshare.deviceCenter.event.devicesChanged", persistent: true));
        Assert.True(PersistentAckPolicy.ShouldSuppress("register_login_changed", true, """{"code":0,"data":{},"message":""}"""));
        Assert.False(PersistentAckPolicy.ShouldSuppress("scan_rubbish", true, """{"code":0,"data":{"scan_stage":1}}"""));
        Assert.False(PersistentAckPolicy.ShouldSuppress("register_login_changed", true, """{"code":-32601,"data":{}}"""));
        Assert.False(PersistentAckPolicy.ShouldSuppress("get_login_info", false, """{"code":0,"data":{}}"""));
    }

    [Fact]
    public async Task IotState_IsReadOnceTheBusinessLinkIsUp()
    {
        var service = new WebViewService();
        try
        {
            service.StartIotStateRefresh();
            for (var i = 0; i < 100 && IotService.Instance.ConnectStatus is null; i++)
            {
                await Task.Delay(50);
            }

            Assert.Equal((IotModuleEnableState.Enabled, 0L, true), (IotService.Instance.IOTEnabled, IotService.Instance.Uid, IotService.Instance.ConnectStatus));
        }
        finally
        {
            // Uninit reads the voiceprint state from the registry: only the callback pipe is taken down, so that the
            // stand-in's later pushes (login) don't reach this service.
            service.StopBusinessCallback();
        }
    }

    private static ClientWindowCloseDecision Parse(string json) =>
        ClientWindowCloseProtocol.ParseCloseClientWindow(JsonDocument.Parse(json).RootElement);

    private sealed class MemoryPrivacyRegistry : IPrivacyRegistry
    {
        public Dictionary<string, string> Values { get; } = [];

        public PrivacyRegistryRecord ReadByAppId(int appId) => null!;

        public void WriteByAppId(int appId, IReadOnlyList<PrivacyRegistryValue> values)
        {
            foreach (var (name, value) in values)
            {
                Values[name] = value;
            }
        }
    }

    private sealed class MemoryOsdRegistry : IOsdSwitchRegistry
    {
        public int? Value { get; private set; }

        public int? Read() => Value;

        public void Write(int value) => Value = value;
    }
}
