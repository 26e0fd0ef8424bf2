/*
 * Shows the clipboard guide popup until the user has closed it once. TryShow moves to the UI
 * thread and skips when the settings store reports the guide as shown or the tracked item is still
 * visible. Otherwise it builds the item from localized strings and records the guide as shown only
 * when the popup closes. Initialize can supply the store; without one, each call creates a default
 * store.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Resources;
using RenroRix.Settings;
using RenroRix.Themes;

namespace RenroRix.Notifications;

/// <summary>
/// 剪贴板指引通知辅助类。
/// </summary>
public static class ClipboardGuideNotificationService
{
    private static readonly AppLogger _log = AppLog.For<ClipboardGuideNotificationHelper>();
    private static IClipboardGuideSettingsStore? _settingsStore;
    private static NotificationItem? _currentNotification;

    public static void Initialize(IClipboardGuideSettingsStore? settingsStore = null)
    {
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// 从任意线程尝试显示指引通知。
    /// 仅当 clipboard_guide_shown=false 时才显示。
    /// 非 UI 线程调用会自动通过 Dispatcher.BeginInvoke 切回。
    /// </summary>
    public static void TryShow()
    {
        // 如果不在 UI 线程，通过 Dispatcher 切回
        if (Application.Current != null && Application.Current.Dispatcher?.CheckAccess() == false)
        {
            Application.Current.Dispatcher.BeginInvoke(TryShow);
            return;
        }

        try
        {
            // Without Initialize, or after Initialize(null), a new default store is built on every
            // call.
            var store = _settingsStore ?? new ClipboardGuideSettingsStore();
            // 如果指引弹窗之前显示过，跳过.
            if (store.LoadGuideShown())
            {
                _log.Debug("Clipboard guide already shown, skipping");
                return;
            }

            // 如果指引通知当前正在显示，跳过.
            if (_currentNotification != null && NotificationService.Instance.IsVisible(_currentNotification))
            {
                _log.Debug("Clipboard guide is already visible, skipping duplicate request");
                return;
            }

            var rm = Strings.ResourceManager;
            var title = rm.GetString("ClipboardGuideTitle") ?? "跨设备剪贴板";
            var content = rm.GetString("ClipboardGuideContent")
                          ?? "1.在底部托盘或控制中心可找到并打开全新剪贴板，支持查看本机及附近设备复制内容并粘贴使用\n2.剪贴板支持复制粘贴文字、图文、图片、文件等多种类型的内容";
            var gotItText = rm.GetString("ClipboardGuideGotIt") ?? "知道了";

            var item = new NotificationItem
            {
                Type = NotificationType.ClipboardGuide,
                Title = title,
                Content = content,
                Icon = "pack://application:,,,/Assets/AppIcon.ico",
                RightButtonText = gotItText,
                TimeoutSeconds = null
            };
            // The button only closes the item through the service. Recording the guide as shown is
            // left to OnClosed.
            item.RightButtonCommand = new RelayCommand(() => { NotificationService.Instance.Close(item); });

            // 弹窗关闭后将 clipboard_guide_shown 设为 true.
            item.OnClosed = () =>
            {
                // The shown state is saved only here, so LoadGuideShown still reports false while
                // the popup is open, and only the visibility check prevents a second copy.
                _currentNotification = null;
                try
                {
                    store.SaveGuideShown();
                    _log.Info("Clipboard guide closed and marked as shown");
                }
                catch (Exception ex)
                {
                    // A failed save is only logged; nothing here retries it.
                    _log.Warn(
                        $"Clipboard guide state save failed: {AppLog.MaskMessage(ex.Message)}");
                }
            };

            _currentNotification = item;
            NotificationService.Instance.Show(item);
            _log.Info("Clipboard guide notification requested");
        }
        catch (Exception ex)
        {
            // Any failure while building or showing the item drops the tracked item, so the next
            // TryShow is not blocked by the visibility check.
            _currentNotification = null;
            _log.Warn(
                $"ClipboardGuideNotificationService.TryShow failed: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    private class ClipboardGuideNotificationHelper
    {
    }
}
