using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Logging;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

/// <summary>
/// 把主机的碰一碰传文件（nfcShare arrived / failed / succeeded）交给通知，并把接收或拒绝回给主机。
/// </summary>
public static class NfcShareNotificationService
{
    private static readonly AppLogger Log = AppLog.For<NfcShareNotificationLogContext>();
    private static int _initialized;
    private static NotificationItem? _arrivalItem;

    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        var smartShare = SmartShareService.Instance;
        smartShare.NfcShareArrived += OnArrived;
        smartShare.NfcShareFailed += OnFailed;
        smartShare.NfcShareSucceeded += OnSucceeded;
        Log.Info("NFC share notification service initialized");
    }

    /// <summary>到达提示：接收、拒绝（关闭也算拒绝）都先关掉提示再回给主机。</summary>
    internal static NotificationItem CreateArrivalItem(int count, string deviceName, Action<NotificationItem> close)
    {
        var item = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = string.Format(CultureInfo.CurrentCulture, Strings.NfcShare_ArrivedTitle, count),
            Content = FromDevice(deviceName),
            LeftButtonText = Strings.NfcShare_Accept,
            RightButtonText = Strings.NfcShare_Reject,
        };
        item.LeftButtonCommand = new RelayCommand(() => Answer(item, close, receive: true));
        item.RightButtonCommand = new RelayCommand(() => Answer(item, close, receive: false));
        item.CloseCommand = item.RightButtonCommand;
        return item;
    }

    private static void Answer(NotificationItem item, Action<NotificationItem> close, bool receive)
    {
        close(item);
        _ = AnswerHostAsync(receive);
    }

    private static async Task AnswerHostAsync(bool receive)
    {
        var smartShare = SmartShareService.Instance;
        var ok = receive
            ? await smartShare.NfcShareReceiveTouchFilesAsync().ConfigureAwait(false)
            : await smartShare.NfcShareRejectTouchFilesAsync().ConfigureAwait(false);
        if (!ok)
        {
            Log.Warn($"NFC share answer not taken by the host: receive={receive}");
        }
    }

    private static string FromDevice(string deviceName) =>
        string.Format(CultureInfo.CurrentCulture, Strings.LanviRa_ReceiveNotificationContent, deviceName);

    private static void OnArrived(int count, string deviceId, string deviceName)
    {
        if (SwitchToUiThreadOrDrop(() => OnArrived(count, deviceId, deviceName))) return;
        CloseArrival();
        var item = CreateArrivalItem(count, deviceName, NotificationService.Instance.Close);
        item.OnClosed = () =>
        {
            if (ReferenceEquals(_arrivalItem, item))
            {
                _arrivalItem = null;
            }
        };
        _arrivalItem = NotificationService.Instance.Show(item);
    }

    private static void OnFailed(string deviceId, string deviceName)
    {
        if (SwitchToUiThreadOrDrop(() => OnFailed(deviceId, deviceName))) return;
        CloseArrival();
        NotificationService.Instance.ShowToast(Strings.NfcShare_Failed, FromDevice(deviceName), timeout: 3);
    }

    private static void OnSucceeded(int count, string deviceId, string deviceName)
    {
        if (SwitchToUiThreadOrDrop(() => OnSucceeded(count, deviceId, deviceName))) return;
        CloseArrival();
        NotificationService.Instance.ShowToast(Strings.NfcShare_Succeeded, FromDevice(deviceName), timeout: 3);
    }

    private static void CloseArrival()
    {
        var item = _arrivalItem;
        _arrivalItem = null;
        if (item is not null)
        {
            NotificationService.Instance.Close(item);
        }
    }

    private static bool SwitchToUiThreadOrDrop(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            Log.Warn("NFC share notification ignored: UI dispatcher unavailable");
            return true;
        }

        if (dispatcher.CheckAccess())
        {
            return false;
        }

        dispatcher.BeginInvoke(action);
        return true;
    }

    private sealed class NfcShareNotificationLogContext;
}
