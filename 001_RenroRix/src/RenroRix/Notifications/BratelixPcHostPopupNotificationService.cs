/*
 * Shows popups requested through BratelixPcHostPopupService as in-app notifications and sends the
 * user's choice back to that service. The static service subscribes to the popup events and moves
 * each one onto the WPF UI thread. It keeps the shown notifications in a dictionary keyed by
 * plugin name and popup id, so a new popup with an existing key replaces the old one and a close
 * event removes it. Each notification holds a view model whose buttons, suppress entry and close
 * command all close the notification locally first, then report to the service in the background.
 * A shared flag lets only the first of these actions take effect. Initialize must run before
 * events can arrive, and Shutdown unsubscribes and disposes the service.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Interop;

namespace RenroRix.Notifications
{
    public sealed class BratelixPcHostPopupNotificationViewModel : ObservableObject
    {
        private readonly BratelixPcHostPopupService _service;
        private readonly Action _closeLocal;
        /// <summary>
        /// Set by whichever of a button, the suppress entry or the close command runs first, so any
        /// later trigger on the same notification does nothing.
        /// </summary>
        private bool _completed;

        internal BratelixPcHostPopupNotificationViewModel(
            BratelixPcHostPopupRequest popup,
            BratelixPcHostPopupService service,
            Action closeLocal)
        {
            Popup = popup;
            _service = service;
            _closeLocal = closeLocal;
            Icon = GetIconPath(popup.IconType);
            // Ordering by a bool descending puts Primary-style buttons first, and the stable sort
            // keeps the original order within each group; Take(2) then keeps at most two, so
            // [Secondary A, Primary B, Secondary C] becomes [B, A] with indexes 0 and 1.
            Buttons = new System.Collections.ObjectModel.ObservableCollection<PromptNotificationButton>(
                popup.Buttons
                    .OrderByDescending(button => button.Style == BratelixPcHostPopupButtonStyle.Primary)
                    .Take(2)
                    .Select((button, index) => CreateButton(button, index)));

            BratelixPcHostPopupCheckBox? checkBox = popup.CheckBox;
            if (checkBox is not null)
            {
                // The check box becomes an end-aligned button after the start buttons, so the
                // collection holds at most three entries.
                Buttons.Add(PromptNotificationButton.CreateEnd(
                    checkBox.Text,
                    new RelayCommand(() => OnSuppressClicked(checkBox))));
            }
            CloseCommand = new RelayCommand(Close);
        }

        public BratelixPcHostPopupRequest Popup { get; }
        public string Icon { get; }
        public System.Collections.ObjectModel.ObservableCollection<PromptNotificationButton> Buttons { get; }
        public bool HasIcon => true;
        public bool HasButtons => Buttons.Count > 0;
        public IRelayCommand CloseCommand { get; }

        private PromptNotificationButton CreateButton(
            BratelixPcHostPopupButton button,
            int index)
            => PromptNotificationButton.CreateStart(
                button.Text,
                new RelayCommand(() => OnButtonClicked(button.Action)),
                index);

        /// <summary>
        /// Any icon type not listed falls back to the application icon pack URI, so Icon is never
        /// null.
        /// </summary>
        private static string GetIconPath(BratelixPcHostPopupIconType iconType)
            => iconType switch
            {
                BratelixPcHostPopupIconType.Information => "bratelix_pc_host_information.svg",
                BratelixPcHostPopupIconType.Success => "bratelix_pc_host_success.svg",
                BratelixPcHostPopupIconType.Warning => "bratelix_pc_host_warning.svg",
                BratelixPcHostPopupIconType.Error => "bratelix_pc_host_error.svg",
                _ => "pack://application:,,,/Assets/AppIcon.ico"
            };

        private void OnButtonClicked(string action)
        {
            if (_completed)
            {
                return;
            }

            // The flag is set before closing and sending, so a re-entrant click during _closeLocal
            // cannot send a second action.
            _completed = true;
            _closeLocal();
            // Runs as fire-and-forget after the local close, so the notification disappears
            // without waiting on the service; SendActionAsync catches its own exceptions.
            _ = SendActionAsync(action, "button");
        }

        private void OnSuppressClicked(BratelixPcHostPopupCheckBox checkBox)
        {
            if (_completed)
            {
                return;
            }

            _completed = true;
            _closeLocal();
            // Suppressing sends the check box action in its checked state, built by the protocol
            // helper, instead of a button action.
            _ = SendActionAsync(
                BratelixPcHostPopupProtocol.CreateCheckBoxAction(checkBox, true),
                "suppress");
        }

        private void Close()
        {
            if (_completed)
            {
                return;
            }

            _completed = true;
            _closeLocal();
            _ = SendCloseAsync();
        }

        /// <summary>
        /// A false result and an exception are both only logged with masked plugin name, id and
        /// message; the notification is already closed and is never reopened.
        /// </summary>
        private async Task SendActionAsync(string action, string source)
        {
            try
            {
                if (!await _service.SendPopupActionAsync(Popup, action).ConfigureAwait(false))
                {
                    AppLog.Warn(
                        $"BratelixPcHost popup action returned false: source={source}, " +
                        $"plugin={AppLog.MaskMessage(Popup.PluginName)}, id={AppLog.MaskMessage(Popup.Id)}");
                }
            }
            catch (Exception exception)
            {
                AppLog.Warn(
                    $"BratelixPcHost popup action failed: source={source}, " +
                    $"errorType={exception.GetType().Name}, error={AppLog.MaskMessage(exception.Message)}");
            }
        }

        private async Task SendCloseAsync()
        {
            try
            {
                if (!await _service.SendPopupCloseAsync(Popup).ConfigureAwait(false))
                {
                    AppLog.Warn(
                        $"BratelixPcHost popup close returned false: " +
                        $"plugin={AppLog.MaskMessage(Popup.PluginName)}, id={AppLog.MaskMessage(Popup.Id)}");
                }
            }
            catch (Exception exception)
            {
                AppLog.Warn(
                    $"BratelixPcHost popup close failed: errorType={exception.GetType().Name}, " +
                    $"error={AppLog.MaskMessage(exception.Message)}");
            }
        }
    }

    /// <summary>
    /// 连接 BratelixPcHost 的弹窗管道，把它请求的弹窗显示为通知，并在它要求时关闭。
    /// </summary>
    public static class BratelixPcHostPopupNotificationService
    {
        /// <summary>
        /// Maps (plugin name, popup id) to the notification currently shown for it; only touched on
        /// the UI thread.
        /// </summary>
        private static readonly Dictionary<(string PluginName, string Id), NotificationItem> Items = new();
        private static BratelixPcHostPopupService? _service;

        /// <summary>
        /// Calling this again while a service exists does nothing, so the events are subscribed
        /// only once.
        /// </summary>
        public static void Initialize()
        {
            if (_service is not null)
            {
                return;
            }

            _service = new BratelixPcHostPopupService();
            _service.PopupReceived += OnPopupReceived;
            _service.PopupClosed += OnPopupClosed;
            _service.Start();
            AppLog.Info("BratelixPcHost popup notification service initialized");
        }

        public static void Shutdown()
        {
            var service = _service;
            // The field is cleared before unsubscribing, so a received event that is still queued
            // on the dispatcher finds null and is dropped.
            _service = null;
            if (service is null)
            {
                return;
            }

            service.PopupReceived -= OnPopupReceived;
            service.PopupClosed -= OnPopupClosed;
            service.Dispose();
        }

        internal static NotificationItem CreateItem(
            BratelixPcHostPopupRequest popup,
            BratelixPcHostPopupService service,
            Action<NotificationItem> closeLocal)
        {
            // The lambda reads item when it is invoked, which is after the assignment below, so
            // closeLocal receives the finished notification and not null.
            NotificationItem? item = null;
            var viewModel = new BratelixPcHostPopupNotificationViewModel(popup, service, () => closeLocal(item!));
            item = new NotificationItem
            {
                Type = NotificationType.BratelixPcHostPopup,
                Title = popup.Title,
                Content = popup.Content,
                Icon = viewModel.Icon,
                CloseCommand = viewModel.CloseCommand,
                ExtraData = viewModel
            };
            return item;
        }

        private static void OnPopupReceived(BratelixPcHostPopupRequest popup)
        {
            if (SwitchToUiThreadOrDrop(() => OnPopupReceived(popup))) return;
            var service = _service;
            if (service is null)
            {
                return;
            }

            var key = (popup.PluginName, popup.Id);
            // Closes any notification already shown for the same key, so a repeated request
            // replaces the earlier popup.
            Close(key);
            var item = CreateItem(popup, service, NotificationService.Instance.Close);
            // The entry is removed only if it still refers to this item, so closing a replaced
            // notification does not remove the entry of its successor.
            item.OnClosed = () =>
            {
                if (Items.TryGetValue(key, out var shown) && ReferenceEquals(shown, item))
                {
                    Items.Remove(key);
                }
            };
            Items[key] = item;
            NotificationService.Instance.Show(item);
        }

        private static void OnPopupClosed(string pluginName, string id, string context)
        {
            if (SwitchToUiThreadOrDrop(() => OnPopupClosed(pluginName, id, context))) return;
            Close((pluginName, id));
        }

        private static void Close((string PluginName, string Id) key)
        {
            if (Items.Remove(key, out var item))
            {
                NotificationService.Instance.Close(item);
            }
        }

        /// <summary>
        /// Returns true when the caller must stop: either the dispatcher is missing or shutting
        /// down and the event is dropped with a warning, or the call has been queued on the UI
        /// thread; false means the caller is already on the UI thread.
        /// </summary>
        private static bool SwitchToUiThreadOrDrop(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                AppLog.Warn("BratelixPcHost popup notification ignored: UI dispatcher unavailable");
                return true;
            }

            if (dispatcher.CheckAccess())
            {
                return false;
            }

            dispatcher.BeginInvoke(action);
            return true;
        }
    }
}
