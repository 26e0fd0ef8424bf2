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
            Buttons = new System.Collections.ObjectModel.ObservableCollection<PromptNotificationButton>(
                popup.Buttons
                    .OrderByDescending(button => button.Style == BratelixPcHostPopupButtonStyle.Primary)
                    .Take(2)
                    .Select((button, index) => CreateButton(button, index)));

            BratelixPcHostPopupCheckBox? checkBox = popup.CheckBox;
            if (checkBox is not null)
            {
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

            _completed = true;
            _closeLocal();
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
}
