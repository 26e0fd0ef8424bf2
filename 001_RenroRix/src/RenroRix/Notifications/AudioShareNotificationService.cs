using RenroRix.Logging;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

/// <summary>
/// 把主机的隔空听声提示（showAudioMsg / closeAudioMsg）交给通知。
/// </summary>
public static class AudioShareNotificationService
{
    private static readonly AppLogger Log = AppLog.For<AudioShareNotificationLogContext>();
    private static int _initialized;
    private static NotificationItem? _item;

    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        SmartShareService.Instance.AudioShareShowMsg += OnShowMsg;
        SmartShareService.Instance.AudioShareCloseMsg += OnCloseMsg;
        Log.Info("Audio share notification service initialized");
    }

    internal static NotificationItem CreateItem(string deviceName) =>
        AudioShareNotificationFactory.Create(Strings.AudioShare_Title, Strings.AudioShare_Content, deviceName);

    private static void OnShowMsg(string deviceName)
    {
        if (SwitchToUiThreadOrDrop(() => OnShowMsg(deviceName))) return;
        CloseCurrent();
        var item = CreateItem(deviceName);
        item.OnClosed = () =>
        {
            if (ReferenceEquals(_item, item))
            {
                _item = null;
            }
        };
        _item = NotificationService.Instance.Show(item);
    }

    private static void OnCloseMsg()
    {
        if (SwitchToUiThreadOrDrop(OnCloseMsg)) return;
        CloseCurrent();
    }

    private static void CloseCurrent()
    {
        var item = _item;
        _item = null;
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
            Log.Warn("Audio share notification ignored: UI dispatcher unavailable");
            return true;
        }

        if (dispatcher.CheckAccess())
        {
            return false;
        }

        dispatcher.BeginInvoke(action);
        return true;
    }

    private sealed class AudioShareNotificationLogContext;
}
