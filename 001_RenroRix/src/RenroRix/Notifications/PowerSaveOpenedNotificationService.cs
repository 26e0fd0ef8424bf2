/*
 * Shows a confirmation after the power-save mode turns on. It has an acknowledge button counting
 * down from six seconds and a do-not-remind button that saves a suppression flag. Show checks that
 * flag, moves to the WPF dispatcher, closes any current notice, then builds the item and starts a
 * one-second DispatcherTimer. Close and HandleModeChanged (for any mode but LongBatteryLife) stop
 * the timer and ask NotificationService to close the current item. The item's OnClosed callback
 * clears the tracked state only while that item is still current.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Resources;
using RenroRix.Settings;
using RenroRix.WebView;

namespace RenroRix.Notifications
{
    /// <summary>
    /// 节能模式开启后的确认提示服务。
    /// </summary>
    public static class PowerSaveOpenedNotificationService
    {
        private static readonly AppLogger Log = AppLog.For<PowerSaveOpenedNotificationLogContext>();
        /// <summary>
        /// Lazy defers creating the settings store until the first load or save.
        /// </summary>
        private static readonly Lazy<IPowerSaveOpenedNotificationSettingsStore> Settings = new(
            () => new PowerSaveOpenedNotificationSettingsStore());
        private const int InitialCountdownSeconds = 6;

        private static NotificationItem? _currentNotification;
        private static DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Shared by the tick handler and the button text; starting a countdown stops the previous
        /// timer, so only one timer counts at once.
        /// </summary>
        private static int _remainingSeconds;

        /// <summary>
        /// 显示节能模式开启确认提示。
        /// </summary>
        public static void Show()
        {
            // A failed load is logged and treated as not suppressed, so the notice still appears.
            try
            {
                if (Settings.Value.LoadSuppressed())
                {
                    Log.Info("Power save opened notification suppressed by user");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Power save opened notification suppression load failed");
            }

            if (Application.Current?.Dispatcher is not { } dispatcher)
            {
                Log.Warn("Power save opened notification ignored: dispatcher unavailable");
                return;
            }

            // The suppression check has already run on the caller's thread, and it runs again when
            // the re-queued Show executes.
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(Show);
                return;
            }

            Close();

            // TimeoutSeconds is null here; closing after the countdown is driven by the timer
            // started below.
            var item = new NotificationItem
            {
                Type = NotificationType.PowerSaveOpened,
                Title = Strings.PowerSaveOpenedNotification_Title,
                Content = Strings.PowerSaveOpenedNotification_Content,
                Icon = Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "driver", "battery.svg"),
                PopupHeight = 140,
                TimeoutSeconds = null,
                PauseOnHover = true
            };

            item.OpenPageCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => OpenBatteryManagementAsync(item));
            item.LeftButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                NotificationService.Instance.Close(item));
            // The notice closes even when saving fails, so the button always dismisses it.
            item.EndButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
            {
                try
                {
                    Settings.Value.SaveSuppressed();
                    Log.Info("Power save opened notification suppression saved");
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Power save opened notification suppression save failed");
                }

                NotificationService.Instance.Close(item);
            });
            item.OnClosed = () => ClearCurrent(item);

            // Setting the count before the first text update makes the button start at six.
            _remainingSeconds = InitialCountdownSeconds;
            UpdateAcknowledgedText(item);
            StartCountdown(item);
            item.EndButtonText = Strings.PowerSaveOpenedNotification_DoNotRemind;

            _currentNotification = item;
            NotificationService.Instance.Show(item);
            Log.Info("Power save opened notification shown");
        }

        private static async void OpenBatteryManagementAsync(NotificationItem item)
        {
            NotificationService.Instance.Close(item);
            try
            {
                if (Application.Current is App app
                    && !await app.OpenMainWindowIntentAsync(WebIntent.OpenBatteryManagement))
                {
                    Log.Warn("Open battery management page from power save notification failed");
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Open battery management page from power save notification failed");
            }
        }

        /// <summary>
        /// 关闭节能模式开启确认提示。
        /// </summary>
        public static void Close()
        {
            StopCountdown();

            if (_currentNotification is not null)
            {
                NotificationService.Instance.Close(_currentNotification);
            }
        }

        /// <summary>
        /// 处理当前模式变化，离开节能模式时关闭确认提示。
        /// </summary>
        public static void HandleModeChanged(PerformanceModeValue mode)
        {
            if (mode != PerformanceModeValue.LongBatteryLife)
            {
                Close();
            }
        }

        /// <summary>
        /// Example: starting at 6, the first five unhovered ticks show 5 down to 1, and the sixth
        /// reaches 0 and closes the item, about six seconds in all.
        /// </summary>
        private static void StartCountdown(NotificationItem item)
        {
            StopCountdown();

            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            timer.Tick += (_, _) =>
            {
                // A timer left over from a replaced item stops itself, so it cannot close or
                // relabel the newer notice.
                if (!ReferenceEquals(_currentNotification, item))
                {
                    timer.Stop();
                    return;
                }

                // While hovered the tick returns without decrementing, which pauses the countdown.
                if (item.PauseOnHover && item.IsHovering)
                {
                    return;
                }

                _remainingSeconds--;
                // At zero the item is closed rather than relabelled, so the button never shows 0.
                if (_remainingSeconds <= 0)
                {
                    NotificationService.Instance.Close(item);
                    return;
                }

                UpdateAcknowledgedText(item);
            };

            _countdownTimer = timer;
            timer.Start();
        }

        private static void UpdateAcknowledgedText(NotificationItem item)
        {
            // The resource text is formatted with the current culture and the remaining seconds as
            // its argument.
            item.LeftButtonText = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.PowerSaveOpenedNotification_AcknowledgedCountdown,
                _remainingSeconds);
        }

        private static void ClearCurrent(NotificationItem item)
        {
            if (!ReferenceEquals(_currentNotification, item))
            {
                return;
            }

            StopCountdown();
            _currentNotification = null;
        }

        /// <summary>
        /// Calling this with no timer running does nothing; it also runs before each new countdown.
        /// </summary>
        private static void StopCountdown()
        {
            _countdownTimer?.Stop();
            _countdownTimer = null;
        }

        private sealed class PowerSaveOpenedNotificationLogContext;
    }
}
