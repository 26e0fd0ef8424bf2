/*
 * Shows at most one low-battery popup at a time through NotificationService, and keeps the shown
 * item in a static field that only that item's OnClosed callback clears. Show and Close re-post
 * themselves to the WPF dispatcher when called off the UI thread, so the field is read and written
 * only on that thread. Every action on the popup closes the item first. The body then opens the
 * battery management page, the left button requests the Intelligent performance mode, and the
 * right button only closes it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.WebView;
using RenroRix.Resources;

namespace RenroRix.Notifications;

/// <summary>
/// 低电量通知服务
///
/// 功能：
/// 1. 显示低电量通知
/// 2. 点击关闭等场景时关闭通知
/// 3. 点击主体跳转到电源管理页面
/// </summary>
public static class LowBatteryNotificationService
{
    private static readonly AppLogger Log = AppLog.For<LowBatteryNotificationLogContext>();

    /// <summary>
    /// Empty type that only serves as the generic argument naming this service's logger.
    /// </summary>
    private sealed class LowBatteryNotificationLogContext
    {
    }

    /// <summary>
    /// Item currently on screen, or null; while it is non-null, further Show calls return without
    /// showing anything.
    /// </summary>
    private static NotificationItem? _currentNotification;

    /// <summary>
    /// 显示低电量通知（已有通知时不重复显示）
    /// </summary>
    public static void Show()
    {
        // Without an application dispatcher there is no UI thread to show on, so the request is
        // dropped with a warning rather than queued.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            Log.Warn("Low battery notification ignored: dispatcher unavailable");
            return;
        }
        if (!dispatcher.CheckAccess())
        {
            // Re-posts the whole method asynchronously, so the caller returns before the popup
            // exists.
            dispatcher.BeginInvoke(new Action(Show));
            return;
        }
        if (_currentNotification != null)
        {
            return;
        }

        var notification = new NotificationItem
        {
            Type = NotificationType.FirstPowerSave,
            Title = Strings.LowBatteryNotification_Title,
            Content = Strings.LowBatteryNotification_Content,
            Icon = System.IO.Path.Combine(
                System.AppContext.BaseDirectory,
                "ControlCenter",
                "Assets",
                "driver",
                "battery.svg")
        };
        notification.RightButtonText = Strings.LowBatteryNotification_Continue;
        notification.PopupHeight = 134d;
        notification.TimeoutSeconds = 15;
        notification.PauseOnHover = true;
        notification.OpenPageCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            OpenBatteryManagementAsync(notification);
        });
        notification.LeftButtonText = Strings.LowBatteryNotification_EnableSmartMode;
        notification.LeftButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => EnableSmartMode(notification));
        notification.RightButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => Close());
        // Resetting goes through the item's own close callback, so the guard field is cleared when
        // NotificationService reports this item closed, not when Close is merely requested.
        notification.OnClosed = () => ClearCurrent(notification);

        // Assigned before the service call, so the guard at the top is already in place while the
        // popup is being shown.
        _currentNotification = notification;
        NotificationService.Instance.Show(notification);
        Log.Info("Low battery notification shown: mode=decepticon, threshold=30");
    }

    /// <summary>
    /// 关闭低电量通知
    /// </summary>
    public static void Close()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            // Unlike Show, a missing dispatcher here returns silently.
            return;
        }
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(Close));
            return;
        }

        // Only asks the service to close the item; clearing the field is left to the item's
        // OnClosed callback.
        var notification = _currentNotification;
        if (notification != null)
        {
            NotificationService.Instance.Close(notification);
        }
    }

    /// <summary>
    /// Closes the popup before awaiting navigation. `failed` is true only when Current is App and
    /// OpenMainWindowIntentAsync returns false; if Current is not App, nothing is attempted or
    /// logged. Exceptions are caught here because nothing awaits this method.
    /// </summary>
    private static async void OpenBatteryManagementAsync(NotificationItem item)
    {
        NotificationService.Instance.Close(item);
        try
        {
            var failed = System.Windows.Application.Current is App app &&
                         !await app.OpenMainWindowIntentAsync(WebIntent.OpenBatteryManagement);
            if (failed)
            {
                Log.Warn("Open battery management page from low battery notification failed");
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Open battery management page from low battery notification failed");
        }
    }

    private static void EnableSmartMode(NotificationItem item)
    {
        // A click from an item that is no longer the current one is ignored.
        if (!ReferenceEquals(_currentNotification, item))
        {
            return;
        }
        NotificationService.Instance.Close(item);
        // The task is discarded; SetSmartModeAsync catches and logs its own failures.
        _ = SetSmartModeAsync();
    }

    private static async Task SetSmartModeAsync()
    {
        try
        {
            // ConfigureAwait(false) is used because the continuation only logs and needs no UI
            // thread.
            var result = await PerformanceModeService.Instance
                .SetModeAsync(PerformanceModeValue.Intelligent)
                .ConfigureAwait(false);
            if (!result.Succeeded)
            {
                Log.Warn("Low battery notification action failed: failure=" + result.Failure);
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Low battery notification action failed");
        }
    }

    private static void ClearCurrent(NotificationItem item)
    {
        // Only clears the field when it still holds this exact item.
        if (ReferenceEquals(_currentNotification, item))
        {
            _currentNotification = null;
        }
    }
}
