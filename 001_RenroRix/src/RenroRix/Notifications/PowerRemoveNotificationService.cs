/*
 * Decides when the power-removal notice should appear and shows it. PowerRemoveNotificationPolicy
 * is a small state machine fed mode, AC-power and SDK-popup observations. It returns true at most
 * once per stretch on battery, reset only by reconnecting AC. It fires only when power is off and
 * the mode is Decepticon or left Decepticon within three seconds.
 * PowerRemoveNotificationService.Show moves to the WPF dispatcher, closes any notice it is still
 * tracking, picks the text from the fallback mode and tracks the new item until its OnClosed
 * callback clears it.
 */
using System;
using System.IO;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.WebView;

namespace RenroRix.Notifications
{
    /// <summary>
    /// The nullable fields stay null until their first observation, so each first reading only sets
    /// a baseline and never triggers the notice.
    /// </summary>
    internal sealed class PowerRemoveNotificationPolicy
    {
        private static readonly TimeSpan ModeDropWindow = TimeSpan.FromSeconds(3);

        private PerformanceModeValue? _lastMode;
        private bool? _isAcPowerConnected;
        /// <summary>
        /// Time a change from Decepticon to Balance or Intelligent was seen; it only counts for
        /// ModeDropWindow afterwards.
        /// </summary>
        private DateTimeOffset? _decepticonExitObservedAt;
        /// <summary>
        /// Latch that allows one notice per battery cycle; set by MarkShown or an SDK popup,
        /// cleared only when AC power is seen connected.
        /// </summary>
        private bool _shownInCurrentDcCycle;

        /// <summary>
        /// Example: last mode Decepticon, already on battery, Balance observed at t=10 stores the
        /// exit, and the same call shows at once because the gap is 0 s.
        /// </summary>
        internal bool ObserveMode(PerformanceModeValue mode, DateTimeOffset observedAt)
        {
            if (_lastMode is not { } previousMode)
            {
                _lastMode = mode;
                return false;
            }

            if (previousMode == PerformanceModeValue.Decepticon
                && mode is PerformanceModeValue.Balance or PerformanceModeValue.Intelligent)
            {
                _decepticonExitObservedAt = observedAt;
            }
            else if (mode == PerformanceModeValue.Decepticon)
            {
                // Returning to Decepticon forgets an older exit so a later drop starts a fresh
                // window.
                _decepticonExitObservedAt = null;
            }

            _lastMode = mode;
            return TryShowAfterModeDrop(observedAt);
        }

        internal bool ObserveAcPower(bool isConnected, DateTimeOffset observedAt)
        {
            // A first reading of "disconnected" returns false even in Decepticon, because no
            // removal was actually observed.
            if (_isAcPowerConnected is null)
            {
                _isAcPowerConnected = isConnected;
                if (isConnected)
                {
                    _decepticonExitObservedAt = null;
                    _shownInCurrentDcCycle = false;
                }
                return false;
            }

            _isAcPowerConnected = isConnected;
            // Plugging in starts a new cycle, so the next unplug may show the notice again.
            if (isConnected)
            {
                _decepticonExitObservedAt = null;
                _shownInCurrentDcCycle = false;
                return false;
            }

            return TryShowAfterPowerRemoval(observedAt);
        }

        /// <summary>
        /// An SDK popup claims the cycle when nothing has been shown yet, returning true for that
        /// first popup and blocking the policy's own notice until AC returns.
        /// </summary>
        internal bool ObserveSdkPopup()
        {
            if (_shownInCurrentDcCycle)
            {
                return false;
            }

            _decepticonExitObservedAt = null;
            _shownInCurrentDcCycle = true;
            return true;
        }

        private bool TryShowAfterPowerRemoval(DateTimeOffset observedAt)
        {
            // Example: exit seen at t=10 and unplug at t=12 gives 2 s ≤ 3 s, so it shows; an
            // unplug at t=14 is 4 s late and does not.
            if (_shownInCurrentDcCycle
                || _isAcPowerConnected != false
                || (_lastMode != PerformanceModeValue.Decepticon
                    && !IsRecentDecepticonExit(observedAt)))
            {
                return false;
            }

            return MarkShown();
        }

        private bool TryShowAfterModeDrop(DateTimeOffset observedAt)
        {
            // `!= false` also blocks while the power state is still unknown (null), not just while
            // connected.
            if (_shownInCurrentDcCycle
                || _isAcPowerConnected != false
                || !IsRecentDecepticonExit(observedAt))
            {
                return false;
            }

            return MarkShown();
        }

        private bool IsRecentDecepticonExit(DateTimeOffset observedAt)
        {
            // Requiring observedAt ≥ the exit rejects an earlier timestamp whose negative gap
            // would otherwise pass the window test.
            return _decepticonExitObservedAt is { } exitObservedAt
                && observedAt >= exitObservedAt
                && observedAt - exitObservedAt <= ModeDropWindow;
        }

        private bool MarkShown()
        {
            // Clearing the exit keeps a stale drop from counting again later in the cycle.
            _decepticonExitObservedAt = null;
            _shownInCurrentDcCycle = true;
            return true;
        }
    }

    /// <summary>
    /// 节能模式被系统掉回电源模式时的轻提示服务。
    /// </summary>
    public static class PowerRemoveNotificationService
    {
        /// <summary>
        /// 显示节能模式被系统掉回电源模式的轻提示。
        /// </summary>
        public static void Show()
        {
            if (System.Windows.Application.Current?.Dispatcher is not { } dispatcher)
            {
                Log.Warn("Power remove notification ignored: dispatcher unavailable");
                return;
            }

            // When called off the UI thread, Show re-queues itself on the dispatcher and returns,
            // so the tracked item is only touched on that thread.
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(Show);
                return;
            }

            // Closing the earlier notice keeps at most one power-removal notice that this service
            // tracks on screen.
            NotificationItem? previousNotification = _currentNotification;
            if (previousNotification is not null)
            {
                NotificationService.Instance.Close(previousNotification);
            }

            string model = PerformanceModeModelProvider.CurrentModel;
            // An unknown modern-mode capability (null) is treated as false when choosing the
            // fallback mode.
            PerformanceModeValue fallbackMode = PerformanceModeMapping.GetPowerRemoveFallbackMode(
                model,
                PerformanceModeService.Instance.CachedSupportsModernModes ?? false);
            string content = fallbackMode == PerformanceModeValue.Intelligent
                ? Resources.Strings.PowerRemoveNotification_IntelligentContent
                : Resources.Strings.PowerRemoveNotification_BalanceContent;

            var item = new NotificationItem
            {
                Type = NotificationType.PowerSave,
                Title = Resources.Strings.PowerRemoveNotification_Title,
                Content = content,
                Icon = Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "driver", "warn.svg"),
                TimeoutSeconds = 3,
                PauseOnHover = true
            };

            item.OpenPageCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => OpenBatteryManagementAsync(item));
            // OnClosed clears the tracked item only if it is still this one, so a late close of an
            // older notice cannot drop a newer one.
            item.OnClosed = () => ClearCurrent(item);
            _currentNotification = item;
            NotificationService.Instance.Show(item);
            Log.Info($"Power remove notification shown: fallbackMode={fallbackMode}");
        }

        /// <summary>
        /// Being async void, any failure is caught and logged here rather than escaping; the notice
        /// is closed before the page request is made.
        /// </summary>
        private static async void OpenBatteryManagementAsync(NotificationItem item)
        {
            NotificationService.Instance.Close(item);
            try
            {
                if (System.Windows.Application.Current is App app
                    && !await app.OpenMainWindowIntentAsync(WebIntent.OpenBatteryManagement))
                {
                    Log.Warn("Open battery management page from power remove notification failed");
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Open battery management page from power remove notification failed");
            }
        }

        private static void ClearCurrent(NotificationItem item)
        {
            if (ReferenceEquals(_currentNotification, item))
            {
                _currentNotification = null;
            }
        }
        private static NotificationItem? _currentNotification;

        private static readonly AppLogger Log = AppLog.For<PowerRemoveNotificationLogContext>();

        private sealed class PowerRemoveNotificationLogContext;
    }
}
