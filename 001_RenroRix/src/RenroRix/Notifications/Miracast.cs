/*
 * Turns Miracast connection and disconnection failures into short prompt notifications. Initialize
 * subscribes a handler to the runtime service's StateChanged event. Each change goes through
 * MiracastFailureNotificationPolicy.Resolve, which picks a notification kind or None, and the
 * display work is then sent to the WPF dispatcher thread. ShowFailure builds a five-second
 * NotificationItem with the brand icon and a title and content chosen by failure reason;
 * driver-related reasons also get a button that opens Device Manager. The _initialized flag,
 * swapped with Interlocked.Exchange, keeps repeated Initialize or Shutdown calls from adding or
 * removing the handler more than once.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Logging;
using RenroRix.Notifications;
using RenroRix.Resources;
using RenroRix.Services;
using SmartShare = RenroRix.Services.SmartShare;
using Miracast = RenroRix.Services.Miracast;

namespace RenroRix.Notifications
{
    /// <summary>
    /// 投屏失败静态提醒。
    /// </summary>
    internal static class MiracastFailureNotificationPolicy
    {
        /// <summary>
        /// Only Failed or Rejected changes with a non-blank device ID produce a notification. For
        /// example, a Failed change from a non-Stop operation with reason ChannelOccupied yields
        /// ConnectionFailed, while the same change with NoDevice or NeedUpdateDriver yields None.
        /// </summary>
        internal static MiracastFailureNotificationKind Resolve(SmartShare.MiracastStateChange change)
        {
            if (change.State is not (SmartShare.MiracastRuntimeState.Failed or SmartShare.MiracastRuntimeState.Rejected))
            {
                return MiracastFailureNotificationKind.None;
            }

            if (string.IsNullOrWhiteSpace(change.DeviceId))
            {
                return MiracastFailureNotificationKind.None;
            }

            // Stop is checked before the reason, so a failed stop is reported even when its reason
            // is NoDevice or NeedUpdateDriver.
            if (change.Operation == SmartShare.MiracastOperation.Stop)
            {
                return MiracastFailureNotificationKind.DisconnectFailed;
            }

            return change.FailureReason is SmartShare.MiracastFailureReason.NoDevice
                or SmartShare.MiracastFailureReason.NeedUpdateDriver
                ? MiracastFailureNotificationKind.None
                : MiracastFailureNotificationKind.ConnectionFailed;
        }
    }

    /// <summary>
    /// 将托管主机回报的投屏失败映射为静态提示。
    /// </summary>
    public static class MiracastFailureNotificationService
    {
        private static readonly AppLogger Log = AppLog.For<MiracastFailureNotificationLogContext>();
        private static readonly string NotificationAssetsDir = Path.Combine(
            AppContext.BaseDirectory,
            "ControlCenter",
            "Assets",
            "notifications");

        /// <summary>
        /// Holds 0 while unsubscribed and 1 while subscribed; Exchange reads and sets it in one
        /// atomic step, so two concurrent Initialize calls cannot both subscribe.
        /// </summary>
        private static int _initialized;

        private static string BrandIconPath => Path.Combine(NotificationAssetsDir, "MiracastBrand.png");

        private static string BrandBadgePath => Path.Combine(NotificationAssetsDir, "MiracastBrandBadge.png");

        public static void Initialize()
        {
            // A repeated call sees 1 and returns, so the handler is not attached twice and a
            // single failure does not raise two notifications.
            if (Interlocked.Exchange(ref _initialized, 1) != 0)
            {
                return;
            }

            Miracast.MiracastRuntimeService.Instance.StateChanged += OnMiracastRuntimeStateChanged;
            Log.Info("Miracast failure notification service initialized");
        }

        public static void Shutdown()
        {
            // Shutdown without a prior Initialize sees 0 and returns, skipping the unsubscribe and
            // the log line.
            if (Interlocked.Exchange(ref _initialized, 0) == 0)
            {
                return;
            }

            Miracast.MiracastRuntimeService.Instance.StateChanged -= OnMiracastRuntimeStateChanged;
            Log.Info("Miracast failure notification service shut down");
        }

        /// <summary>
        /// Used for failures reported directly by callers rather than by the runtime event. The
        /// reason is fixed to Unknown, so the generic connect-failed title is used and no Device
        /// Manager button is added; the caller's content is shown as given.
        /// </summary>
        internal static void ShowOperationFailure(string deviceId, string content)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                Log.Warn("Miracast operation failure notification ignored: device ID is empty");
                return;
            }

            RunOnUiThread(() => ShowFailure(deviceId, SmartShare.MiracastFailureReason.Unknown, content, "operation"));
        }

        /// <summary>
        /// The kind is resolved on whichever thread raised the event; only building and showing the
        /// notification moves to the UI thread.
        /// </summary>
        private static void OnMiracastRuntimeStateChanged(SmartShare.MiracastStateChange change)
        {
            var kind = MiracastFailureNotificationPolicy.Resolve(change);
            if (kind == MiracastFailureNotificationKind.None)
            {
                return;
            }

            // Disconnect failures use fixed title and content strings instead of the reason
            // lookups. The real reason is still passed on, so the Device Manager button and the
            // log line follow it.
            if (kind == MiracastFailureNotificationKind.DisconnectFailed)
            {
                Log.Debug(
                    "Miracast stop failure notification shown: " +
                    $"device={AppLog.MaskDeviceId(change.DeviceId)}, " +
                    $"connectionPreserved={change.ConnectionPreserved}");
                RunOnUiThread(() => ShowFailure(
                    change.DeviceId,
                    change.FailureReason,
                    Strings.Miracast_DisconnectFailedContent,
                    "stop-host-event",
                    Strings.Miracast_DisconnectFailedTitle));
                return;
            }

            // For ConnectionFailed both strings come from the reason; ChannelOccupied, for
            // example, gets its own title and content, while MultiMonitor gets specific content
            // under the generic title.
            RunOnUiThread(() => ShowFailure(
                change.DeviceId,
                change.FailureReason,
                GetFailureContent(change.FailureReason),
                "host-event"));
        }

        /// <summary>
        /// The source argument only appears in the log line, telling the operation, host-event and
        /// stop-host-event callers apart.
        /// </summary>
        private static void ShowFailure(
            string deviceId,
            SmartShare.MiracastFailureReason reason,
            string content,
            string source,
            string? titleOverride = null)
        {
            var item = new NotificationItem
            {
                Type = NotificationType.Prompt,
                Title = titleOverride ?? GetFailureTitle(reason),
                Content = content,
                TimeoutSeconds = 5
            };
            ApplyBrandVisual(item);
            if (ShouldShowDeviceManagerButton(reason))
            {
                item.RightButtonText = Strings.Miracast_OpenDeviceManager;
                // The notification is closed in finally, so it closes whether Device Manager
                // started or the launch threw; the exception is logged and not rethrown.
                item.RightButtonCommand = new RelayCommand(() =>
                {
                    try
                    {
                        // A .msc file is not an executable, so it has to be started through the
                        // shell, which finds the program associated with the file type.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "devmgmt.msc",
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(
                            "Open Device Manager failed: " +
                            $"errorType={ex.GetType().Name}, " +
                            $"error={AppLog.MaskMessage(ex.Message)}");
                    }
                    finally
                    {
                        NotificationService.Instance.Close(item);
                    }
                });
            }

            NotificationService.Instance.Show(item);
            Log.Info(
                "Miracast failure notification shown: " +
                $"device={AppLog.MaskDeviceId(deviceId)}, " +
                $"reason={reason}, source={source}");
        }

        /// <summary>
        /// Reasons without their own title share the generic connect-failed title.
        /// </summary>
        private static string GetFailureTitle(SmartShare.MiracastFailureReason reason) =>
            reason switch
            {
                SmartShare.MiracastFailureReason.IntelGraphicsNotReady => Strings.Miracast_IntelGraphicsNotReadyTitle,
                SmartShare.MiracastFailureReason.AmdGraphicsNotReady => Strings.Miracast_AmdGraphicsNotReadyTitle,
                SmartShare.MiracastFailureReason.NeedModifySetting => Strings.Miracast_NeedModifySettingTitle,
                SmartShare.MiracastFailureReason.ChannelOccupied => Strings.Miracast_ChannelOccupiedTitle,
                SmartShare.MiracastFailureReason.VirtualDeviceError => Strings.Miracast_VirtualDeviceErrorTitle,
                _ => Strings.Miracast_ConnectFailedTitle
            };

        /// <summary>
        /// Any reason not listed here falls back to the generic connect-failed content.
        /// </summary>
        private static string GetFailureContent(SmartShare.MiracastFailureReason reason) =>
            reason switch
            {
                SmartShare.MiracastFailureReason.MultiMonitor => Strings.Miracast_MultiMonitorContent,
                SmartShare.MiracastFailureReason.PhoneCallReject => Strings.Miracast_PhoneCallRejectContent,
                SmartShare.MiracastFailureReason.ChannelOccupied => Strings.Miracast_ChannelOccupiedContent,
                SmartShare.MiracastFailureReason.CheckDriverStatus => Strings.Miracast_CheckDriverStatusContent,
                SmartShare.MiracastFailureReason.IntelGraphicsNotReady => Strings.Miracast_IntelGraphicsNotReadyContent,
                SmartShare.MiracastFailureReason.AmdGraphicsNotReady => Strings.Miracast_AmdGraphicsNotReadyContent,
                SmartShare.MiracastFailureReason.NeedModifySetting => Strings.Miracast_NeedModifySettingContent,
                SmartShare.MiracastFailureReason.VirtualDeviceError => Strings.Miracast_VirtualDeviceErrorContent,
                SmartShare.MiracastFailureReason.NoDevice => string.Empty,
                _ => Strings.Miracast_ConnectFailedContent
            };

        /// <summary>
        /// The icon is set as a file path and the badge as a loaded ImageSource; the override is
        /// reset to null on each new item.
        /// </summary>
        private static void ApplyBrandVisual(NotificationItem item)
        {
            item.Icon = BrandIconPath;
            item.IconSourceOverride = null;
            item.IconBadgeSource = GetBrandBadgeSource();
        }

        private static ImageSource? GetBrandBadgeSource() =>
            ControlCenter.Converters.IconToImageSourceConverter.LoadImageSource(BrandBadgePath);

        /// <summary>
        /// The button is offered only for CheckDriverStatus and the Intel and AMD
        /// graphics-not-ready reasons, where a driver problem is implied.
        /// </summary>
        private static bool ShouldShowDeviceManagerButton(SmartShare.MiracastFailureReason reason) =>
            reason == SmartShare.MiracastFailureReason.CheckDriverStatus ||
            reason is SmartShare.MiracastFailureReason.IntelGraphicsNotReady or SmartShare.MiracastFailureReason.AmdGraphicsNotReady;

        /// <summary>
        /// When there is no Application or dispatcher, the action is dropped with a warning. On the
        /// UI thread it runs at once; from other threads BeginInvoke queues it without waiting, so
        /// the caller returns before the notification is shown.
        /// </summary>
        private static void RunOnUiThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Log.Warn("Miracast failure notification ignored: dispatcher unavailable");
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
        /// Empty type that serves only as the type argument naming this logger.
        /// </summary>
        private sealed class MiracastFailureNotificationLogContext { }
    }
}
