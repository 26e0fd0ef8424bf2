using System.Collections.Concurrent;
using System.IO.Pipes;
using Bratelix.Pc.Host;
using RenroRix.Interop;
using RenroRix.Notifications;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;
using Xunit;

namespace RenroRix.Tests;

public class NotificationTests
{
    [Fact]
    public void Telephone_ExceptionsShowTheirTexts_AndEventsFollowTheShownCall()
    {
        Assert.Equal((Strings.Telephony_NetOfflineTitle, Strings.Telephony_NetOfflineContent),
            TelephoneNotificationPolicy.GetExceptionText(TelephoneExceptionId.NetOffline));
        Assert.Equal((Strings.Telephony_CallTransferTitle, Strings.Telephony_CallTransferContent),
            TelephoneNotificationPolicy.GetExceptionText(TelephoneExceptionId.CallTransfer));
        Assert.Null(TelephoneNotificationPolicy.GetExceptionText(TelephoneExceptionId.Unknown));

        Assert.True(TelephoneNotificationPolicy.IsCurrentCall("ph-1", "ph-1"));
        Assert.True(TelephoneNotificationPolicy.IsCurrentCall("ph-1", ""));
        Assert.False(TelephoneNotificationPolicy.IsCurrentCall("ph-1", "ph-2"));
        Assert.False(TelephoneNotificationPolicy.IsCurrentCall(null, "ph-1"));
    }

    [Fact]
    public void AudioShare_ToastNamesTheDevice()
    {
        var item = AudioShareNotificationService.CreateItem("Bratelix Phone 14");

        Assert.Equal(NotificationType.AudioShare, item.Type);
        Assert.Equal(Strings.AudioShare_Title, item.Title);
        Assert.Contains("Bratelix Phone 14", item.Content);
    }

    [Fact]
    public void NetCollab_CarsConnectAsCars_AndToastsTellTheOutcome()
    {
        Assert.Equal(NetCollabPopupDeviceType.Car, NetCollabNotificationPolicy.GetPopupDeviceType(3));
        Assert.Equal(NetCollabPopupDeviceType.Phone, NetCollabNotificationPolicy.GetPopupDeviceType(null));
        Assert.Equal(Strings.NetCollab_PhoneConnectContent, NetCollabNotificationPolicy.GetConnectContent(NetCollabPopupDeviceType.Phone));

        Assert.Equal(Strings.NetCollab_ConnectFailed,
            NetCollabNotificationPolicy.GetToastText(new(NetCollabToastType.BluetoothConnectTimeout, 1, null))?.Content);
        Assert.Equal(Strings.NetCollab_DeviceBusy,
            NetCollabNotificationPolicy.GetToastText(new(NetCollabToastType.DeviceBusy, 3, null))?.Content);
        Assert.Equal(Strings.NetCollab_AdviseSwitchTitle,
            NetCollabNotificationPolicy.GetToastText(new(NetCollabToastType.AdviseSwitchToPhoneHotspot, 1, null))?.Title);
    }

    [Fact]
    public void MiracastFailure_OnlyAFailedProjectionOfAKnownDeviceNotifies()
    {
        MiracastFailureNotificationKind Resolve(MiracastStateChange change) => MiracastFailureNotificationPolicy.Resolve(change);

        Assert.Equal(MiracastFailureNotificationKind.ConnectionFailed,
            Resolve(new("tv-1", MiracastRuntimeState.Failed, Operation: MiracastOperation.Start)));
        Assert.Equal(MiracastFailureNotificationKind.ConnectionFailed, Resolve(new("tv-1", MiracastRuntimeState.Rejected)));
        Assert.Equal(MiracastFailureNotificationKind.DisconnectFailed,
            Resolve(new("tv-1", MiracastRuntimeState.Failed, Operation: MiracastOperation.Stop)));
        Assert.Equal(MiracastFailureNotificationKind.None,
            Resolve(new("tv-1", MiracastRuntimeState.Failed, MiracastFailureReason.NoDevice)));
        Assert.Equal(MiracastFailureNotificationKind.None, Resolve(new("tv-1", MiracastRuntimeState.Disconnected)));
        Assert.Equal(MiracastFailureNotificationKind.None, Resolve(new("", MiracastRuntimeState.Failed)));
    }

    [Fact]
    public async Task HostPopup_ButtonClosesTheToastAndSendsItsActionToTheHost()
    {
        // The test stands at the BratelixPcHost end of the popup pipe.
        await using var host = new NamedPipeServerStream(BratelixPcHostPopupProtocol.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connected = host.WaitForConnectionAsync();
        using var service = new BratelixPcHostPopupService();
        var popups = new BlockingCollection<BratelixPcHostPopupRequest>();
        service.PopupReceived += popups.Add;
        service.Start();
        await connected.WaitAsync(TimeSpan.FromSeconds(10));

        var request = new PopupWindowRequest { PluginName = "backup", Id = "7", Title = "Backup", Content = "Back up now?", Context = "ctx" };
        request.Buttons.Add(new PopupButton { Text = "Later", Action = "later" });
        request.Buttons.Add(new PopupButton { Text = "Back up", Action = "start", Style = BratelixPcHostPopupButtonStyle.Primary });
        await host.WriteAsync(BratelixPcHostPopupProtocol.Serialize(new Command { PopupWindowRequest = request }));
        Assert.True(popups.TryTake(out var popup, TimeSpan.FromSeconds(10)));

        NotificationItem? closed = null;
        var item = BratelixPcHostPopupNotificationService.CreateItem(popup, service, i => closed = i);
        Assert.Equal(("Backup", "Back up now?"), (item.Title, item.Content));
        var viewModel = Assert.IsType<BratelixPcHostPopupNotificationViewModel>(item.ExtraData);
        Assert.Equal("Back up", viewModel.Buttons[0].Text);

        viewModel.Buttons[0].Command!.Execute(null);

        Assert.Same(item, closed);
        var buffer = new byte[4096];
        var decoder = new BratelixPcHostIpcFrameDecoder();
        IReadOnlyList<byte[]> frames = [];
        while (frames.Count == 0)
        {
            var read = await host.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.NotEqual(0, read);
            frames = decoder.Append(buffer.AsSpan(0, read));
        }

        Assert.True(BratelixPcHostPopupProtocol.TryParse(frames[0], out var command));
        Assert.Equal(("backup", "7", "start", "ctx"),
            (command!.PopupActionRequest.PluginName, command.PopupActionRequest.Id, command.PopupActionRequest.Action, command.PopupActionRequest.Context));
    }
}

// Host prompts pushed by the host stand-in, up to the items their services show.
[Collection("PcHost")]
public class HostPromptNotificationTests(PcHostFixture host)
{
    private const string Phone = "{\"deviceId\":\"ph-3f9a1c20\",\"deviceName\":\"Bratelix Phone 14\"";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private static readonly BlockingCollection<NotificationItem> Shown = new();
    private static readonly BlockingCollection<NotificationItem> Closed = new();
    private static readonly Lazy<bool> PromptsJoined = new(() =>
    {
        SmartSharePromptNotificationService.Join(SmartShareService.Instance, Shown.Add, Closed.Add);
        return true;
    });

    [Fact]
    public void DesktopShare_HostPromptsShowTheirTexts()
    {
        var permission = NextPrompt("event smartshare.desktop.event.screenSharePermission {\"deviceName\":\"Bratelix Phone 14\"}");
        Assert.Equal(Strings.SmartShareDesktopPermissionTitle, permission.Title);
        Assert.Contains("Bratelix Phone 14", permission.Content);

        var tip = NextPrompt("event smartshare.desktop.event.showRunPinAppTips {\"type\":1}");
        Assert.Equal((Strings.RunPinAppNotSameAccountTitle, Strings.RunPinAppNotSameAccount), (tip.Title, tip.Content));
        Assert.Equal(Strings.SmartShareDesktopClosedButton, NextPrompt("event smartshare.desktop.event.showRemoteSwitchOffWindow").LeftButtonText);
    }

    [Fact]
    public void Firewall_RepairFromThePromptReachesTheHostWhichWithdrawsIt()
    {
        var prompt = NextPrompt("event smartshare.firewall.event.promptRepair {\"show\":true}");
        Assert.Equal(Strings.Firewall_RepairButton, prompt.LeftButtonText);

        prompt.LeftButtonCommand!.Execute(null);

        // Closed by its button, then again when the repaired host withdraws the prompt.
        Assert.True(Closed.TryTake(out var byButton, Wait));
        Assert.True(Closed.TryTake(out var byHost, Wait));
        Assert.All([byButton, byHost], item => Assert.Same(prompt, item));
    }

    [Fact]
    public void HwRadio_RepairFailureNamesTheRadio()
    {
        var failure = NextPrompt("event smartshare.hwRadio.event.repairFailed {\"type\":1}");

        Assert.Equal((Strings.DeviceCenter_WiFiOff, Strings.DeviceCenter_WiFiOffDes), (failure.Title, failure.Content));
    }

    [Fact]
    public async Task NfcShare_ArrivalPromptsAndItsAcceptReachesTheHost()
    {
        var service = SmartShareService.Instance;
        var arrived = new TaskCompletionSource<(int Count, string Name)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<int, string, string> onArrived = (count, _, name) => arrived.TrySetResult((count, name));
        Action<int, string, string> onSucceeded = (_, _, name) => received.TrySetResult(name);
        service.NfcShareArrived += onArrived;
        service.NfcShareSucceeded += onSucceeded;
        try
        {
            host.Control("event smartshare.nfcShare.event.arrived " + Phone + ",\"count\":2}");
            var (count, name) = await arrived.Task.WaitAsync(Wait);
            NotificationItem? closed = null;
            var item = NfcShareNotificationService.CreateArrivalItem(count, name, i => closed = i);
            Assert.Equal((Strings.NfcShare_Accept, Strings.NfcShare_Reject), (item.LeftButtonText, item.RightButtonText));
            Assert.Contains("Bratelix Phone 14", item.Content);

            item.LeftButtonCommand!.Execute(null);

            Assert.Same(item, closed);
            Assert.Equal("Bratelix Phone 14", await received.Task.WaitAsync(Wait));
        }
        finally
        {
            service.NfcShareArrived -= onArrived;
            service.NfcShareSucceeded -= onSucceeded;
        }
    }

    [Fact]
    public async Task Handoff_TransferShowsTheHostsProgress()
    {
        var service = SmartShareService.Instance;
        var progress = new TaskCompletionSource<(double Transferred, double Total)>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<double, double> onProgress = (transferred, total) => progress.TrySetResult((transferred, total));
        service.HandoffUpdateProgress += onProgress;
        try
        {
            var item = HandoffInstallNotificationService.CreateTransferItem(_ => { });
            host.Control("event smartshare.handoff.event.updateProgress {\"transferred\":30,\"total\":120}");
            var (transferred, total) = await progress.Task.WaitAsync(Wait);

            HandoffInstallNotificationService.UpdateTransferProgress(item, transferred, total);
            Assert.Equal((25, "25%"), (item.ProgressValue, item.ProgressText));
        }
        finally
        {
            service.HandoffUpdateProgress -= onProgress;
        }
    }

    private NotificationItem NextPrompt(string controlLine)
    {
        _ = PromptsJoined.Value;
        host.Control(controlLine);
        Assert.True(Shown.TryTake(out var item, Wait));
        return item!;
    }
}
