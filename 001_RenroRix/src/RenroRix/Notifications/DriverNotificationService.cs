/*
 * Shows driver-related desktop notifications and tracks the one it has shown most recently.
 * HandlePopup takes a JSON popup payload and ShowOptimizationCompleted takes a repair summary.
 * Each first moves onto the UI dispatcher and checks the main window's state. Each then builds a
 * DriverNotificationData and hands it to Show, which closes any tracked notification, wires the
 * buttons to ExecuteAction and records the new item in _currentNotification. ExecuteAction closes
 * the notification, then shows the restart confirmation or asks App to open the main window at a
 * WebIntent. Restoring the main window closes the tracked notification through a StateChanged
 * subscription.
 */
using System.Windows;
using RenroRix.ControlCenter.Models;
using RenroRix.Logging;
using RenroRix.Settings;
using RenroRix.WebView;

namespace RenroRix.Notifications;

public static class DriverNotificationService
{
    /// <summary>
    /// These intents are compared with popup-supplied intents, and every one except
    /// RestartPromptIntent reaches ExecuteAction's cast to WebIntent.
    /// </summary>
    private const int DriverManagementIntent = 8;
    private const int RestartIntent = 9;
    private const int BiosInstallConfirmIntent = 10;
    private const int RestartPromptIntent = 16;

    /// <summary>
    /// Holds the item most recently passed to NotificationService by this class, so the next
    /// notification can close it first. ClearCurrent resets it when that item's OnClosed callback
    /// runs.
    /// </summary>
    private static NotificationItem<DriverNotificationData>? _currentNotification;
    /// <summary>
    /// Remembers which window carries the StateChanged handler, so the handler can be detached when
    /// Application.MainWindow changes.
    /// </summary>
    private static Window? _observedMainWindow;
    private static readonly AppLogger _log = AppLog.For<DriverNotificationLogContext>();

    public static void HandlePopup(string responseJson)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            _log.Warn("Driver notification ignored: dispatcher unavailable");
            return;
        }

        // Off the UI thread, the same payload is queued with BeginInvoke and this call returns.
        // Everything below therefore runs on the dispatcher thread.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => HandlePopup(responseJson));
            return;
        }

        if (!DriverNotificationProtocol.TryParse(responseJson, out var notification) || notification is null)
        {
            _log.Warn("Driver notification ignored: invalid popup payload");
            return;
        }

        // Popups with a host-optimization title are dropped here; the log message says the summary
        // notification replaces them.
        if (DriverNotificationProtocol.IsHostOptimizationTitle(notification.Title))
        {
            _log.Info($"Driver notification skipped: replaced by host optimization summary, title={notification.Title}");
            return;
        }

        var mainWindow = Application.Current?.MainWindow;
        // Subscribing happens before the state check, so a later restore of this window can close
        // whatever gets shown.
        ObserveMainWindow(mainWindow);
        if (!DriverNotificationProtocol.ShouldShow(mainWindow?.WindowState == WindowState.Minimized))
        {
            _log.Debug("Driver notification skipped: main window is not minimized");
            return;
        }

        // A popup whose primary intent is the restart prompt is not shown as sent. The fixed
        // restart confirmation is built and shown instead.
        if (notification.PrimaryAction.Intent == RestartPromptIntent)
        {
            ShowRestartConfirmation();
            return;
        }

        Show(notification);
        _log.Info($"Driver notification shown: icon={(int)notification.Icon}, buttons={(notification.SecondaryAction is null ? 1 : 2)}");
    }

    /// <summary>
    /// Only forwards to NotificationService. The OnClosed callback that Show sets on each item is
    /// what clears _currentNotification.
    /// </summary>
    public static void Close(NotificationItem item)
    {
        NotificationService.Instance.Close(item);
    }

    public static void ShowOptimizationCompleted(DriverRepairSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            _log.Warn("Driver optimization notification ignored: dispatcher unavailable");
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ShowOptimizationCompleted(summary));
            return;
        }

        var mainWindow = Application.Current?.MainWindow;
        ObserveMainWindow(mainWindow);
        // A missing main window, or any state other than minimized, suppresses the summary.
        if (mainWindow is null || mainWindow.WindowState != WindowState.Minimized)
        {
            _log.Debug("Driver optimization notification skipped: window state not eligible");
            return;
        }

        // Pending BIOS installs take precedence over the result counts.
        if (summary.BiosPendingCount > 0)
        {
            ShowBiosPending(summary);
            return;
        }

        // For example, success 0, failed 0 and deferred 3 shows nothing and only logs.
        if (summary.SuccessCount + summary.FailedCount == 0)
        {
            _log.Info($"Driver optimization notification skipped: no success/failed result, deferred={summary.DeferredCount}");
            return;
        }

        // Example: success 4, failed 1, restart 2 gives the restart text filled with 4, 1 and 2,
        // and a restart-now button with RestartIntent. With restart 0, the completed text is
        // filled with 4 and 1, and a details button carries DriverManagementIntent.
        var hasRestart = summary.RestartRequiredCount > 0;
        var title = GetResource("DriverOptimizeCompletedTitle", "驱动优化完成");
        var content = hasRestart
            ? string.Format(GetResource("DriverOptimizeRestartContent", "您的驱动已优化完成，{0}个成功，{1}个失败，其中{2}个驱动需重启生效，是否需要立即重启?"), summary.SuccessCount, summary.FailedCount, summary.RestartRequiredCount)
            : string.Format(GetResource("DriverOptimizeCompletedContent", "您的驱动已优化完成，{0}个成功，{1}个失败。建议继续保持良好的检测习惯，维护硬件正常运作"), summary.SuccessCount, summary.FailedCount);
        var primary = new DriverNotificationAction(
            GetResource(hasRestart ? "DriverRestartNow" : "DriverViewDetails", hasRestart ? "立即重启" : "查看详情"),
            hasRestart ? RestartIntent : DriverManagementIntent);
        // NoActionIntent makes ExecuteAction only close the notification.
        var secondary = new DriverNotificationAction(GetResource("DriverIgnore", "忽略"), DriverNotificationProtocol.NoActionIntent);
        var data = new DriverNotificationData(DriverNotificationIcon.Success, title, content, primary, secondary);
        Show(data);
        _log.Info($"Driver optimization notification shown: success={summary.SuccessCount}, failed={summary.FailedCount}, restart={summary.RestartRequiredCount}");
    }

    private static void ShowBiosPending(DriverRepairSummary summary)
    {
        // Example: 2 successes and 1 failure format the content with 3. With both counts 0, the
        // unformatted text is used.
        var optimizedCount = summary.SuccessCount + summary.FailedCount;
        var title = GetResource("DriverBiosPendingTitle", "即将安装BIOS驱动");
        var content = optimizedCount > 0
            ? string.Format(GetResource("DriverBiosPendingContent", "{0}个驱动优化完成，即将安装BIOS驱动..."), optimizedCount)
            : GetResource("DriverBiosInstallPendingContent", "驱动优化完成，即将安装BIOS驱动");
        var data = new DriverNotificationData(
            DriverNotificationIcon.Success,
            title,
            content,
            new DriverNotificationAction(GetResource("DriverInstallNow", "立即安装"), BiosInstallConfirmIntent),
            null);
        Show(data);
        _log.Info($"Driver BIOS pending notification shown: optimized={optimizedCount}, bios_pending={summary.BiosPendingCount}");
    }

    private static void ClearCurrent(NotificationItem item)
    {
        // The reference check matters when an item that was already replaced closes later. Without
        // it, that item's OnClosed would clear the newer item from the field.
        if (ReferenceEquals(_currentNotification, item))
        {
            _currentNotification = null;
        }
    }

    private static void Show(DriverNotificationData data)
    {
        var current = _currentNotification;
        if (current is not null)
        {
            // The old item is closed before the field is overwritten. Any OnClosed it raises then
            // still sees itself as current and clears the field.
            NotificationService.Instance.Close(current);
        }

        var item = new NotificationItem<DriverNotificationData>
        {
            Type = NotificationType.Driver,
            Title = data.Title,
            Content = data.Content,
            Icon = GetIconPath(data.Icon),
            LeftButtonText = data.PrimaryAction.Text,
            RightButtonText = data.SecondaryAction?.Text,
            TimeoutSeconds = null,
            Extra = data
        };

        // Each lambda captures this specific item, so a button closes and clears only its own
        // notification.
        item.OnClosed = () => ClearCurrent(item);
        item.LeftButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => ExecuteAction(item, data.PrimaryAction));
        if (data.SecondaryAction is { } secondary)
        {
            item.RightButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => ExecuteAction(item, secondary));
        }

        _currentNotification = item;
        NotificationService.Instance.Show(item);
    }

    private static void ExecuteAction(NotificationItem<DriverNotificationData> item, DriverNotificationAction action)
    {
        // The notification is closed before the intent is examined, so every button press
        // dismisses it, even for ignored or unsupported intents.
        Close(item);
        if (action.Intent == DriverNotificationProtocol.NoActionIntent)
        {
            return;
        }

        if (!DriverNotificationProtocol.IsSupportedIntent(action.Intent))
        {
            _log.Warn($"Driver notification action ignored: unsupported intent={action.Intent}");
            return;
        }

        // The restart-prompt intent is handled locally and never cast to WebIntent.
        if (action.Intent == RestartPromptIntent)
        {
            ShowRestartConfirmation();
            return;
        }

        if (Application.Current is not App app)
        {
            _log.Warn($"Driver notification action failed: app unavailable, intent={action.Intent}");
            return;
        }

        // The returned task is discarded rather than awaited, so logging happens right after the
        // request is issued.
        _ = app.OpenMainWindowIntentAsync((WebIntent)action.Intent);
        _log.Info($"Driver notification action requested: intent={action.Intent}");
    }

    /// <summary>
    /// Replaces the tracked notification with a two-button restart prompt.
    /// </summary>
    private static void ShowRestartConfirmation()
    {
        var data = new DriverNotificationData(
            DriverNotificationIcon.Success,
            GetResource("DriverRestartTitle", "驱动更新已完成"),
            GetResource("DriverRestartContent", "驱动更新已完成，需要重启计算机后生效"),
            new DriverNotificationAction(GetResource("DriverRestartLater", "稍后手动重启"), RestartPromptIntent),
            new DriverNotificationAction(GetResource("DriverRestartNow", "立即重启"), RestartIntent));
        var current = _currentNotification;
        if (current is not null)
        {
            NotificationService.Instance.Close(current);
        }

        var item = new NotificationItem<DriverNotificationData>
        {
            Type = NotificationType.Driver,
            Title = data.Title,
            Content = data.Content,
            Icon = GetIconPath(data.Icon),
            LeftButtonText = data.PrimaryAction.Text,
            RightButtonText = data.SecondaryAction!.Text,
            TimeoutSeconds = null,
            Extra = data
        };
        item.OnClosed = () => ClearCurrent(item);
        // The left "later" button only closes the item. Its RestartPromptIntent action stays as
        // data in Extra and is never executed.
        item.LeftButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => Close(item));
        // Only the right button runs an action, RestartIntent, through ExecuteAction.
        item.RightButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => ExecuteAction(item, data.SecondaryAction!));
        _currentNotification = item;
        NotificationService.Instance.Show(item);
        _log.Info("Driver restart confirmation shown");
    }

    private static void ObserveMainWindow(Window? mainWindow)
    {
        // Returning early on the same window keeps the handler from being attached twice.
        if (ReferenceEquals(_observedMainWindow, mainWindow))
        {
            return;
        }

        if (_observedMainWindow is not null)
        {
            _observedMainWindow.StateChanged -= OnMainWindowStateChanged;
        }

        // A null window just detaches from the previous one and leaves nothing observed.
        _observedMainWindow = mainWindow;
        if (_observedMainWindow is not null)
        {
            _observedMainWindow.StateChanged += OnMainWindowStateChanged;
        }
    }

    private static void OnMainWindowStateChanged(object? sender, EventArgs e)
    {
        // A change to minimized keeps the notification. Restore, maximize, or a sender that is not
        // a Window closes it.
        if (sender is Window window && window.WindowState == WindowState.Minimized)
        {
            return;
        }

        if (_currentNotification is not null)
        {
            Close(_currentNotification);
        }
    }

    private static string GetResource(string name, string fallback)
    {
        // Looks the key up in the string resources, using the current UI culture. The inline text
        // is used when the key is missing.
        return Resources.Strings.ResourceManager.GetString(name) ?? fallback;
    }

    private static string GetIconPath(DriverNotificationIcon icon)
    {
        // Warning and Update have their own files; Success and any other value map to ok.svg.
        var name = icon switch
        {
            DriverNotificationIcon.Warning => "warn.svg",
            DriverNotificationIcon.Update => "update.svg",
            _ => "ok.svg"
        };
        // The path is built from the application base directory, not the current working
        // directory.
        return Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "driver", name);
    }

    /// <summary>
    /// Empty private type whose only use here is as the type argument to AppLog.For for this
    /// class's logger.
    /// </summary>
    private sealed class DriverNotificationLogContext;
}
