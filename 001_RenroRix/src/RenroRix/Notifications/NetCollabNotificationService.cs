using RenroRix.Logging;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

/// <summary>
/// 把主机的 NC 连接请求（initiateConnect）和 toast 事件交给通知，并把用户的选择回给主机。
/// </summary>
public static class NetCollabNotificationService
{
    private static readonly AppLogger Log = AppLog.For<NetCollabNotificationLogContext>();
    private static int _initialized;
    private static NotificationItem? _connectItem;
    private static string? _connectDeviceId;

    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        var smartShare = SmartShareService.Instance;
        smartShare.NetCollabConnectRequested += OnConnectRequested;
        smartShare.NetCollabConnectCancelled += OnConnectCancelled;
        smartShare.NetCollabConnectTerminated += OnConnectTerminated;
        smartShare.NetCollabToast += OnToast;
        Log.Info("NetCollab notification service initialized");
    }

    private static void OnConnectRequested(string deviceId)
    {
        if (SwitchToUiThreadOrDrop(() => OnConnectRequested(deviceId))) return;
        CloseConnectPrompt();
        var smartShare = SmartShareService.Instance;
        var deviceType = NetCollabNotificationPolicy.GetPopupDeviceType(smartShare.GetKnownDevice(deviceId)?.DeviceType);
        var viewModel = new NetCollabNotificationViewModel(
            deviceId,
            showAutoConnectOption: deviceType == NetCollabPopupDeviceType.Phone,
            confirmAction: autoConnect =>
            {
                CloseConnectPrompt();
                _ = RunHostActionAsync("connect", () => smartShare.ConnectNetCollabWithModeAsync(deviceId, deviceType, autoConnect));
            },
            cancelAction: () => Cancel(deviceId),
            closeAction: () => Cancel(deviceId));

        _connectDeviceId = deviceId;
        _connectItem = NotificationService.Instance.Show(new NotificationItem
        {
            Type = NotificationType.NetCollabConnect,
            Title = Strings.NetCollab_ConnectTitle,
            Content = NetCollabNotificationPolicy.GetConnectContent(deviceType),
            CloseCommand = viewModel.CloseCommand,
            ExtraData = viewModel
        });
    }

    private static void Cancel(string deviceId)
    {
        CloseConnectPrompt();
        _ = RunHostActionAsync("cancel", () => SmartShareService.Instance.CancelPendingNetCollabConnectAsync(deviceId));
    }

    private static void OnConnectCancelled(string deviceId)
    {
        if (SwitchToUiThreadOrDrop(() => OnConnectCancelled(deviceId))) return;
        if (string.Equals(_connectDeviceId, deviceId, StringComparison.Ordinal))
        {
            CloseConnectPrompt();
        }
    }

    private static void OnConnectTerminated(bool setTime)
    {
        if (SwitchToUiThreadOrDrop(() => OnConnectTerminated(setTime))) return;
        CloseConnectPrompt();
    }

    private static void OnToast(NetCollabToastMessage message)
    {
        if (SwitchToUiThreadOrDrop(() => OnToast(message))) return;
        if (NetCollabNotificationPolicy.GetToastText(message) is not { } text)
        {
            return;
        }

        if (message.Type == NetCollabToastType.SetAutoConnectCar)
        {
            NotificationService.Instance.ShowPrompt(
                text.Title,
                text.Content,
                leftButtonText: Strings.NetCollab_Confirm,
                leftButtonCommand: () => _ = RunHostActionAsync("setAutoConnectCar", EnableAutoConnectCarAsync),
                rightButtonText: Strings.NetCollab_Cancel);
            return;
        }

        NotificationService.Instance.ShowToast(text.Title, text.Content, timeout: 3);
    }

    private static async Task<bool> EnableAutoConnectCarAsync()
    {
        var ok = await SmartShareService.Instance.SetAutoConnectCarAsync(true).ConfigureAwait(false);
        if (ok)
        {
            NotificationService.Instance.ShowToast(Strings.NetCollab_ConnectTitle, Strings.NetCollab_CarAutoConnectSuccess, timeout: 3);
        }

        return ok;
    }

    private static void CloseConnectPrompt()
    {
        var item = _connectItem;
        _connectItem = null;
        _connectDeviceId = null;
        if (item is not null)
        {
            NotificationService.Instance.Close(item);
        }
    }

    private static async Task RunHostActionAsync(string name, Func<Task<bool>> action)
    {
        try
        {
            if (!await action().ConfigureAwait(false))
            {
                Log.Warn($"NetCollab {name} returned false");
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"NetCollab {name} failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    private static bool SwitchToUiThreadOrDrop(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            Log.Warn("NetCollab notification ignored: UI dispatcher unavailable");
            return true;
        }

        if (dispatcher.CheckAccess())
        {
            return false;
        }

        dispatcher.BeginInvoke(action);
        return true;
    }

    private sealed class NetCollabNotificationLogContext;
}
