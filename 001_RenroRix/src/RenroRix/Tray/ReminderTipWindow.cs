/*
 * Shows a reminder tip as a notification popup, but only when a boolean setting read from the
 * store is true. Show checks that setting and the application dispatcher, then runs ShowInternal
 * on the UI thread, either directly or queued. ShowInternal builds a view model whose commands
 * drive the popup's three buttons and passes the item to the shared notification service.
 */
using System.Windows;
using System.Windows.Threading;
using RenroRix.Notifications;
using RenroRix.Settings;
using RenroRix.WebView;

namespace RenroRix.Tray;

internal static class ReminderTipWindow
{
    public static void Show(string messageText, string doNotShowAgainSettingName, WebIntent actionIntent, ITraySettingsStore settingsStore, bool showEndButtonInfoIcon = false)
    {
        // The call goes on only when the named setting loads as true; a false value ends it with a
        // log entry and nothing is shown.
        if (!settingsStore.LoadBooleanSetting(doNotShowAgainSettingName))
        {
            AppLog.Info($"Reminder tip ignored: do-not-show-again enabled, setting={doNotShowAgainSettingName}");
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        // Without a dispatcher, or with one shutting down, there is no UI thread to build the
        // popup on, so the tip is dropped rather than queued.
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            AppLog.Warn("Reminder tip ignored: UI dispatcher unavailable");
            return;
        }

        if (dispatcher.CheckAccess())
        {
            ShowInternal(messageText, doNotShowAgainSettingName, actionIntent, settingsStore, showEndButtonInfoIcon);
            return;
        }

        // From other threads the work is queued asynchronously, so Show returns before the popup
        // exists.
        dispatcher.BeginInvoke(() => ShowInternal(messageText, doNotShowAgainSettingName, actionIntent, settingsStore, showEndButtonInfoIcon));
    }

    private static void ShowInternal(string messageText, string doNotShowAgainSettingName, WebIntent actionIntent, ITraySettingsStore settingsStore, bool showEndButtonInfoIcon)
    {
        NotificationItem? item = null;
        // The close callback captures item while it is still null. It reads the variable only when
        // invoked, and by then the variable holds the item assigned below, so the view model can
        // close its own popup.
        var viewModel = new IotModuleTipNotificationViewModel(messageText, doNotShowAgainSettingName, actionIntent, settingsStore, () => NotificationService.Instance.Close(item!));
        item = new NotificationItem
        {
            Type         = NotificationType.IotModuleTip,
            Content      = messageText,
            IotStyle     = true,
            Icon         = "pack://application:,,,/Assets/remotemessage.png",
            LeftButtonText  = "添加",
            RightButtonText = "忽略",
            EndButtonText   = "不再提示",
            LeftButtonCommand  = viewModel.AddCommand,
            RightButtonCommand = viewModel.IgnoreCommand,
            EndButtonCommand   = viewModel.DoNotShowAgainCommand,
            ShowEndButtonInfoIcon = showEndButtonInfoIcon,
            ExtraData           = viewModel,
            TimeoutSeconds      = 60,
            PauseOnHover        = true,
            PopupWidth          = 328
        };
        NotificationService.Instance.Show(item);
        AppLog.Info($"Reminder tip shown: setting={doNotShowAgainSettingName}");
    }
}
