/*
 * Adapts SmartShareService's pad drag-drop events into one progress notification that is created,
 * updated and closed in step with them. Initialize subscribes the four handlers once. Each handler
 * re-posts itself to the WPF dispatcher when it is called off the UI thread. Cancel requests from
 * the left button and from the close command both go through RequestCancel. There _cancelRequested
 * lets one cancel request be outstanding at a time, until it fails or the progress is shown or
 * closed again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Services.SmartShare;
using RenroRix.Logging;
using RenroRix.Resources;

namespace RenroRix.Notifications
{
    /// <summary>
    /// 将拖拽互联核心端事件适配为一个可更新的进度通知。
    /// </summary>
    public static class PadDragDropNotificationService
    {
        /// <summary>
        /// The category is a private empty nested class because a static class cannot be used as a
        /// generic type argument.
        /// </summary>
        private static readonly AppLogger _log = AppLog.For<PadDragDropNotificationServiceHelper>();

        /// <summary>
        /// Guards Initialize so repeated calls do not attach the handlers a second time.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// The notification currently on screen, or null when none is shown; OnShowProgress reuses
        /// it and OnCloseProgress clears it.
        /// </summary>
        private static NotificationItem? _notification;
        /// <summary>
        /// Held as an int so Interlocked.Exchange can flip it atomically; 1 means a cancel has been
        /// claimed, 0 means a new one may be sent.
        /// </summary>
        private static int _cancelRequested;

        public static void Initialize()
        {
            if (_initialized)
            {
                return;
            }
            _initialized = true;

            var service = SmartShareService.Instance;
            service.PadDragDropShowProgress += OnShowProgress;
            service.PadDragDropProgressChanged += OnProgressChanged;
            service.PadDragDropCloseProgress += OnCloseProgress;
            service.PadDragDropResultReceived += OnResult;
        }

        /// <summary>
        /// Returns true when the action was queued and the caller must stop. It returns false when
        /// the caller should run now: either it is already on the UI thread or no Application
        /// dispatcher exists. Handlers pass themselves, so the queued call re-enters and passes
        /// CheckAccess.
        /// </summary>
        private static bool SwitchToUiThread(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return false;
            }
            dispatcher.BeginInvoke(action);
            return true;
        }

        private static void OnShowProgress()
        {
            if (SwitchToUiThread(OnShowProgress))
            {
                return;
            }

            // Cleared on every show so the new transfer can be cancelled even if a claim from an
            // earlier transfer was never reset.
            Interlocked.Exchange(ref _cancelRequested, 0);
            // A notification still open is reset to zero progress and brought forward instead of
            // showing a second one.
            if (_notification is { } existing)
            {
                NotificationService.Instance.Update(existing, item =>
                {
                    item.Content = null;
                    item.Icon = "clipboard_pad_gray.svg";
                    item.ProgressMaximum = 100;
                    item.ProgressValue = 0;
                    item.ProgressText = "0MB / 0MB";
                });
                NotificationService.Instance.BringToFront(existing);
                _log.Debug("Pad drag-drop progress notification reused");
                return;
            }

            // One command instance serves both the left button and CloseCommand, so dismissing the
            // notification also requests cancellation through RequestCancel.
            var cancelCommand = new RelayCommand(RequestCancel);
            var notification = new NotificationItem
            {
                Type = NotificationType.Progress,
                Title = Strings.PadDragDrop_TransferTitle,
                Icon = "clipboard_pad_gray.svg",
                ShowProgress = true,
                ProgressMaximum = 100,
                ProgressValue = 0,
                ProgressText = "0MB / 0MB",
                LeftButtonText = Strings.PadDragDrop_CancelTransfer,
                LeftButtonCommand = cancelCommand,
                TimeoutSeconds = null,
                CloseCommand = cancelCommand
            };
            _notification = notification;
            NotificationService.Instance.Show(notification);
            _log.Info("Pad drag-drop progress notification shown");
        }

        private static void OnProgressChanged(PadDragDropProgressEventArgs args)
        {
            if (SwitchToUiThread(() => OnProgressChanged(args)))
            {
                return;
            }

            // Updates are dropped when no notification exists or when the formatter rejects the
            // two lengths.
            if (_notification is not { } notification ||
                !PadDragDropProgressFormatter.TryCreate(
                    args.TotalLength,
                    args.TransferredLength,
                    out var progress))
            {
                return;
            }

            NotificationService.Instance.Update(notification, item =>
            {
                // With the maximum fixed at 100, the formatter's Percentage is shown on a 0–100
                // scale.
                item.ProgressMaximum = 100;
                item.ProgressValue = progress.Percentage;
                item.ProgressText = TransferProgressTextFormatter.Format(args.TotalLength, args.TransferredLength);
            });
        }

        private static void OnCloseProgress()
        {
            if (SwitchToUiThread(OnCloseProgress))
            {
                return;
            }

            // Taking and clearing the reference in one atomic step means a repeated close finds
            // null and returns without closing twice.
            var notification = Interlocked.Exchange(ref _notification, null);
            Interlocked.Exchange(ref _cancelRequested, 0);
            if (notification == null)
            {
                return;
            }
            NotificationService.Instance.Close(notification);
            _log.Info("Pad drag-drop progress notification closed");
        }

        /// <summary>
        /// Results are only logged; the notification is removed by the close event, not here.
        /// </summary>
        private static void OnResult(PadDragDropResult result) =>
            _log.Info($"Pad drag-drop transfer result: {result}");

        /// <summary>
        /// 汇合用户操作和通知生命周期触发的取消；底层请求在唯一生命周期内只发送一次。
        /// </summary>
        private static void RequestCancel()
        {
            // The first caller swaps 0 to 1 and sends the request. For example, clicking cancel
            // and then closing the notification makes the second call see 1 and return.
            if (Interlocked.Exchange(ref _cancelRequested, 1) != 0)
            {
                return;
            }
            // The task is discarded; CancelTransferAsync catches its own exceptions and logs them.
            _ = CancelTransferAsync();
        }

        private static async Task CancelTransferAsync()
        {
            try
            {
                // After this await the continuation may run off the UI thread, and what follows
                // only logs and touches the interlocked flag.
                if (await SmartShareService.Instance.CancelPadDragDropAsync().ConfigureAwait(false))
                {
                    _log.Info("Pad drag-drop cancel request sent");
                    return;
                }
                _log.Warn("Pad drag-drop cancel request found no active transfer");
            }
            catch (Exception ex)
            {
                _log.Warn($"Pad drag-drop cancel request failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }
            // Reached only after a false result or an exception, so the user can try again. After
            // a successful send the flag stays 1 until the next show or close.
            Interlocked.Exchange(ref _cancelRequested, 0);
        }

        /// <summary>
        /// Exists only to give the logger a type.
        /// </summary>
        private sealed class PadDragDropNotificationServiceHelper { }
    }
}
