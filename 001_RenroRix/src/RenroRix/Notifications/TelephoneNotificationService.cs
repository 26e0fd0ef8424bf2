/*
 * Mirrors phone call events from SmartShareService as one persistent notification. Static state
 * holds the device id, view model and notification of the current call. A toast for the same
 * device updates that notification, while a toast for another device closes it and shows a new
 * one. Active, contact-name and duration events update only the current call, and a close event
 * clears it. Exception events show a short prompt instead. Each handler first moves onto the UI
 * dispatcher, so the state is only changed on the UI thread.
 */
using RenroRix.Logging;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications
{
    /// <summary>
    /// 电话通知控件服务
    /// 负责电话通知的显示和管理
    /// </summary>
    public static class TelephoneNotificationService
    {
        private static readonly AppLogger Log = AppLog.For<TelephoneNotificationLogContext>();
        /// <summary>
        /// An int, so that Interlocked.Exchange lets only the first Initialize call subscribe, even
        /// when calls run concurrently.
        /// </summary>
        private static int _initialized;
        private static string? _deviceId;
        private static TelephoneNotificationViewModel? _viewModel;
        private static NotificationItem? _item;

        /// <summary>
        /// 订阅主机的通话协同事件，把来电、通话中、挂断与异常交给通知。
        /// </summary>
        public static void Initialize()
        {
            if (Interlocked.Exchange(ref _initialized, 1) != 0)
            {
                return;
            }

            var smartShare = SmartShareService.Instance;
            smartShare.TelephoneToastShowReceived += OnToastShow;
            smartShare.TelephoneActiveReceived += OnActive;
            smartShare.TelephoneContactNameUpdated += OnContactNameUpdated;
            smartShare.TelephoneTimeUpdated += OnTimeUpdated;
            smartShare.TelephoneToastClosed += OnToastClosed;
            smartShare.TelephoneToastExceptionReceived += OnToastException;
            Log.Info("Telephone notification service initialized");
        }

        /// <summary>
        /// 显示来电通知
        /// </summary>
        /// <param name="viewModel">电话通知 ViewModel</param>
        /// <returns>通知项</returns>
        public static NotificationItem Show(TelephoneNotificationViewModel viewModel)
        {
            // The notification has no timeout, does not pause on hover and never closes on
            // timeout, so it stays until the call is closed.
            var item = new NotificationItem
            {
                Type = NotificationType.Phone,
                Title = viewModel.PhoneInfo,
                Content = viewModel.StatusInfo,
                TimeoutSeconds = null,
                PauseOnHover = false,
                AutoCloseOnTimeout = false,
                PopupWidth = 328,
                ExtraData = viewModel
            };

            // Closing the notification by any route also closes its view model.
            item.OnClosed = viewModel.Close;
            NotificationService.Instance.Show(item);
            return item;
        }

        /// <summary>
        /// 更新来电通知
        /// </summary>
        /// <param name="item">通知项</param>
        /// <param name="viewModel">电话通知 ViewModel</param>
        public static void Update(NotificationItem item, TelephoneNotificationViewModel viewModel)
        {
            // Recomputes the title and content from the view model's current text, so each handler
            // changes the view model first and then calls this.
            NotificationService.Instance.Update(item, current =>
            {
                current.Title = viewModel.PhoneInfo;
                current.Content = viewModel.StatusInfo;
            });
        }

        /// <summary>
        /// 关闭来电通知
        /// </summary>
        public static void Close(NotificationItem item)
        {
            NotificationService.Instance.Close(item);
        }

        private static void OnToastShow(TelephoneToastShowEvent e)
        {
            if (SwitchToUiThreadOrDrop(() => OnToastShow(e))) return;
            // _item is non-null whenever _viewModel is, because both are set together below and
            // cleared together in CloseCurrent on the UI thread.
            if (_viewModel is not null && TelephoneNotificationPolicy.IsCurrentCall(_deviceId, e.DeviceId))
            {
                _viewModel.UpdateFromToast(e);
                Update(_item!, _viewModel);
                return;
            }

            // A toast for a different device, or one arriving with no current call, ends the
            // previous notification before the new one is tracked.
            CloseCurrent();
            _deviceId = e.DeviceId;
            _viewModel = new TelephoneNotificationViewModel(
                SmartShareService.Instance, e.DeviceId, e.Address, e.DeviceName, e.IsAnswered);
            _item = Show(_viewModel);
        }

        private static void OnActive(TelephoneActiveEvent e)
        {
            if (SwitchToUiThreadOrDrop(() => OnActive(e))) return;
            if (_viewModel is null || !TelephoneNotificationPolicy.IsCurrentCall(_deviceId, e.DeviceId)) return;
            _viewModel.MarkActive();
            Update(_item!, _viewModel);
        }

        private static void OnContactNameUpdated(TelephoneContactNameUpdateEvent e)
        {
            if (SwitchToUiThreadOrDrop(() => OnContactNameUpdated(e))) return;
            if (_viewModel is null || !TelephoneNotificationPolicy.IsCurrentCall(_deviceId, e.DeviceId)) return;
            _viewModel.ContactName = e.ContactName;
            Update(_item!, _viewModel);
        }

        private static void OnTimeUpdated(TelephoneTimeUpdateEvent e)
        {
            if (SwitchToUiThreadOrDrop(() => OnTimeUpdated(e))) return;
            if (_viewModel is null || !TelephoneNotificationPolicy.IsCurrentCall(_deviceId, e.DeviceId)) return;
            _viewModel.UpdateDuration(e.Minutes, e.Seconds);
            Update(_item!, _viewModel);
        }

        private static void OnToastClosed(TelephoneToastCloseEvent e)
        {
            if (SwitchToUiThreadOrDrop(() => OnToastClosed(e))) return;
            // A close event for any other device leaves the current call's notification open.
            if (TelephoneNotificationPolicy.IsCurrentCall(_deviceId, e.DeviceId))
            {
                CloseCurrent();
            }
        }

        private static void OnToastException(TelephoneToastExceptionEvent e)
        {
            if (SwitchToUiThreadOrDrop(() => OnToastException(e))) return;
            // Exception ids without a known text are logged and dropped; known ones show a prompt
            // for 5 seconds and do not change the current call.
            if (TelephoneNotificationPolicy.GetExceptionText(e.ExceptionId) is not { } text)
            {
                Log.Warn($"Telephone exception ignored: id={e.ExceptionId}");
                return;
            }

            NotificationService.Instance.ShowPrompt(text.Title, text.Content, "phone_gray.svg", timeoutSeconds: 5);
        }

        private static void CloseCurrent()
        {
            // The fields are cleared before the notification is closed, so no current call is
            // tracked any longer when Close runs.
            var item = _item;
            _item = null;
            _viewModel = null;
            _deviceId = null;
            if (item is not null)
            {
                Close(item);
            }
        }

        /// <summary>
        /// Returns true when the caller must stop: either the dispatcher is missing or shutting
        /// down and the event is dropped with a warning, or the call has been queued on the UI
        /// thread; false means the caller is already on the UI thread.
        /// </summary>
        private static bool SwitchToUiThreadOrDrop(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                Log.Warn("Telephone notification ignored: UI dispatcher unavailable");
                return true;
            }

            if (dispatcher.CheckAccess())
            {
                return false;
            }

            dispatcher.BeginInvoke(action);
            return true;
        }

        private sealed class TelephoneNotificationLogContext;
    }
}
