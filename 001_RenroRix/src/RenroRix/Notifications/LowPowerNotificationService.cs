/*
 * Relays SmartShare low-power events to popups of two kinds: a low-level warning that offers to
 * enable power-saving mode, and a notice that the mode is on that offers to leave it. Initialize
 * and Shutdown attach and detach the three service events under an interlocked flag, and every
 * handler hops to the UI thread before touching state. Each popup is wrapped in a
 * NotificationContext held in _current, and each new event first closes the popup already shown.
 * When a popup closes, its context decides whether the SmartShare channel is disconnected. It is
 * disconnected by default, but not when the popup is replaced, when its button was used, or on
 * shutdown or channel loss.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

/// <summary>
/// 低电量 SmartShare 通知。
///
/// 处理 Low / PowerSavingModeActivated 两种通知：
/// Low 显示可开启节能模式的提示；
/// PowerSavingModeActivated 提示节能模式已开启，并可立即退出。
/// </summary>
public static class LowPowerNotificationService
{
    private static readonly AppLogger Log = AppLog.For<LowPowerNotificationLogContext>();

    private sealed class LowPowerNotificationLogContext
    {
    }

    /// <summary>
    /// Context of the popup on screen, or null. Buttons and close callbacks compare against it by
    /// reference so that actions from replaced popups are ignored.
    /// </summary>
    private static NotificationContext? _current;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked.Exchange, so concurrent Initialize and Shutdown
    /// calls see a single transition.
    /// </summary>
    private static int _initialized;

    /// <summary>
    /// 在 SmartShareService 初始化之后调用。事件处理中直接使用当前服务单例。
    /// </summary>
    public static void Initialize()
    {
        // Exchange returns the old value, so only the call that moves the flag from 0 to 1
        // subscribes, and handlers are not attached twice.
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        var service = SmartShareService.Instance;
        service.LowPowerNotificationArrived += OnLowPowerNotificationArrived;
        service.LowPowerNotificationPowerSavingModeActivated += OnPowerSavingModeActivated;
        service.LowPowerNotificationChannelDisconnected += OnLowPowerNotificationChannelDisconnected;
        Log.Info(
            "Low power notification service initialized"
        );
    }

    /// <summary>
    /// 解除事件订阅并关闭当前通知。
    /// </summary>
    public static void Shutdown()
    {
        // Only the call that moves the flag from 1 to 0 unsubscribes; Shutdown before Initialize
        // does nothing.
        if (Interlocked.Exchange(ref _initialized, 0) == 0)
        {
            return;
        }

        var service = SmartShareService.Instance;
        service.LowPowerNotificationArrived -= OnLowPowerNotificationArrived;
        service.LowPowerNotificationPowerSavingModeActivated -= OnPowerSavingModeActivated;
        service.LowPowerNotificationChannelDisconnected -= OnLowPowerNotificationChannelDisconnected;
        // Passing false keeps this close from disconnecting the channel. Off the UI thread, the
        // close may run after Shutdown has returned.
        RunOnUIThread(() => CloseCurrent(false));
        Log.Info(
            "Low power notification service shut down"
        );
    }

    private static void OnLowPowerNotificationArrived(LowPowerNotificationArrivedEvent data)
    {
        RunOnUIThread(() => ShowLowPowerNotification(data));
    }

    private static void OnPowerSavingModeActivated(
        LowPowerNotificationPowerSavingModeActivatedEvent data)
    {
        RunOnUIThread(() => ShowPowerSavingModeActivatedNotification(data));
    }

    private static void OnLowPowerNotificationChannelDisconnected()
    {
        RunOnUIThread(() => CloseCurrent(false));
    }

    private static void ShowLowPowerNotification(LowPowerNotificationArrivedEvent data)
    {
        // Replaces any shown popup; passing false keeps the replaced popup's close from
        // disconnecting the channel.
        CloseCurrent(false);

        // A zero hour count picks the under-an-hour text, which takes no hour argument. For
        // example, a split of (0, 45) formats the level with 45 minutes, while (2, 5) uses the
        // with-hours text with both values.
        var (hours, minutes) = LowPowerNotificationProtocol.SplitEstimatedTime(data.EstimatedMinutes);
        var content = hours == 0
            ? string.Format(CultureInfo.CurrentCulture,
                Strings.LowPowerNotification_LowContentUnderHour,
                data.DeviceName, data.Level, minutes)
            : string.Format(CultureInfo.CurrentCulture,
                Strings.LowPowerNotification_LowContentWithHours,
                data.DeviceName, data.Level, hours, minutes);
        var notification = CreateNotification(
            Strings.LowPowerNotification_LowTitle,
            content,
            Strings.LowPowerNotification_Enable);
        // The context is built before the commands so they capture it. The button and the close
        // callback act only while _current is this same context.
        var context = new NotificationContext(notification);
        notification.RightButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
            ChangePowerSavingMode(context, true, "enable"));
        notification.OnClosed = () => OnNotificationClosed(context);

        _current = context;
        NotificationService.Instance.Show(notification);
        // The device name is masked before it reaches the log.
        Log.Info("Low power notification shown: device=" + AppLog.MaskMessage(data.DeviceName) +
                 $", level={data.Level}, estimatedMinutes={data.EstimatedMinutes}");
    }

    private static void ShowPowerSavingModeActivatedNotification(
        LowPowerNotificationPowerSavingModeActivatedEvent data)
    {
        CloseCurrent(false);

        var content = string.Format(CultureInfo.CurrentCulture,
            Strings.LowPowerNotification_ActivatedContent,
            data.DeviceName);
        var notification = CreateNotification(
            Strings.LowPowerNotification_ActivatedTitle,
            content,
            Strings.LowPowerNotification_ExitImmediately);
        var context = new NotificationContext(notification);
        notification.RightButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
            ChangePowerSavingMode(context, false, "disable"));
        notification.OnClosed = () => OnNotificationClosed(context);

        _current = context;
        NotificationService.Instance.Show(notification);
        Log.Info("Power saving mode activated notification shown: device=" + AppLog.MaskMessage(data.DeviceName));
    }

    /// <summary>
    /// Both popup kinds share the type, icon, 15-second timeout and width; only their text differs.
    /// </summary>
    private static NotificationItem CreateNotification(
        string title,
        string content,
        string buttonText)
    {
        return new NotificationItem
        {
            Type = NotificationType.LowPower,
            Title = title,
            Content = content,
            Icon = System.IO.Path.Combine(
                System.AppContext.BaseDirectory, "ControlCenter", "Assets", "driver", "battery.svg"),
            RightButtonText = buttonText,
            TimeoutSeconds = 15,
            PopupWidth = 328
        };
    }

    private static void ChangePowerSavingMode(NotificationContext context, bool enabled, string action)
    {
        // 操作挂在捕获的 context 上，已被替换的通知上的按钮不再生效
        if (!ReferenceEquals(_current, context))
        {
            return;
        }

        // 先关闭通知，再发送节能模式设置。
        context.DisconnectChannelOnClose = false;
        // The flag is cleared before Close so that OnNotificationClosed, which reads it, does not
        // start a disconnect alongside the mode request.
        NotificationService.Instance.Close(context.Item);
        // The task is discarded; ChangePowerSavingModeAsync catches and logs all of its own
        // failures.
        _ = ChangePowerSavingModeAsync(enabled, action);
    }

    private static async Task ChangePowerSavingModeAsync(bool enabled, string action)
    {
        try
        {
            var accepted = await SmartShareService.Instance
                .SetLowPowerNotificationPowerSavingModeAsync(enabled)
                .ConfigureAwait(false);
            // A refusal is only logged; the request is not retried and no popup is shown again.
            if (!accepted)
            {
                Log.Warn($"Low power notification action rejected: action={action}, enabled={enabled}");
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Low power notification action failed: action={action}, " +
                     $"exception={ex.GetType().Name}, message={AppLog.MaskMessage(ex.Message)}");
        }
    }

    private static void OnNotificationClosed(NotificationContext context)
    {
        // 本地关闭或外部关闭后都清除 _current
        if (ReferenceEquals(_current, context))
        {
            _current = null;
        }

        // This is true unless CloseCurrent or a button cleared it, so a popup closed any other way
        // disconnects the channel.
        if (context.DisconnectChannelOnClose)
        {
            _ = DisconnectChannelAsync();
        }
    }

    /// <summary>
    /// Does not clear _current itself, since that happens in the close callback. The flag is set
    /// first so that callback sees the intent for this close.
    /// </summary>
    private static void CloseCurrent(bool disconnectChannel)
    {
        var context = _current;
        if (context == null)
        {
            return;
        }

        context.DisconnectChannelOnClose = disconnectChannel;
        NotificationService.Instance.Close(context.Item);
    }

    private static async Task DisconnectChannelAsync()
    {
        try
        {
            var accepted = await SmartShareService.Instance
                .DisconnectLowPowerNotificationChannelAsync()
                .ConfigureAwait(false);
            // A refused disconnect is logged only; the popup is already gone.
            if (!accepted)
            {
                Log.Warn("Low power notification disconnect channel was rejected");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Low power notification disconnect channel failed: " +
                     $"exception={ex.GetType().Name}, message={AppLog.MaskMessage(ex.Message)}");
        }
    }

    /// <summary>
    /// Runs inline when already on the UI thread, so the state change completes before returning;
    /// otherwise it is queued with BeginInvoke. Work arriving with no application dispatcher is
    /// dropped.
    /// </summary>
    private static void RunOnUIThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            Log.Warn("Low power notification ignored: dispatcher unavailable");
            return;
        }
        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Per-popup state whose identity, not content, marks which popup is current.
    /// DisconnectChannelOnClose starts true and is cleared only by this class before it closes the
    /// popup itself.
    /// </summary>
    private sealed class NotificationContext
    {
        public NotificationContext(NotificationItem item)
        {
            Item = item;
            DisconnectChannelOnClose = true;
        }

        public NotificationItem Item { get; }
        public bool DisconnectChannelOnClose { get; set; }
    }
}
