/*
 * Holds the state of an authorization prompt for one device and turns three user actions into
 * callbacks supplied by the caller. The constructor wraps the private Confirm, Cancel and Close
 * methods in commands. It also passes the confirm and cancel commands, with indices 0 and 1, to
 * build the Buttons list. A shared _completed flag lets only the first of the three actions reach
 * its callback, and Confirm hands over the current AutoConnectNextTime value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Resources;

namespace RenroRix.Notifications
{
    /// <summary>
    /// NC 文件快传授权通知的状态和用户操作。
    /// </summary>
    public sealed partial class NetCollabNotificationViewModel : ObservableObject
    {
        private readonly Action<bool> _confirmAction;
        private readonly Action _cancelAction;
        private readonly Action _closeAction;
        /// <summary>
        /// Set by whichever of Confirm, Cancel or Close runs first; after that all three return
        /// early, so at most one caller callback fires per instance.
        /// </summary>
        private bool _completed;

        public NetCollabNotificationViewModel(
            string deviceId,
            bool showAutoConnectOption,
            Action<bool> confirmAction,
            Action cancelAction,
            Action closeAction)
        {
            DeviceId = deviceId;
            ShowAutoConnectOption = showAutoConnectOption;
            _confirmAction = confirmAction;
            _cancelAction = cancelAction;
            _closeAction = closeAction;
            ConfirmCommand = new RelayCommand(Confirm);
            CancelCommand = new RelayCommand(Cancel);
            CloseCommand = new RelayCommand(Close);
            // The button texts are read once here, so the list keeps the strings that ConfirmText
            // and CancelText return at construction.
            Buttons =
            [
                PromptNotificationButton.CreateStart(ConfirmText, ConfirmCommand, 0),
                PromptNotificationButton.CreateStart(CancelText, CancelCommand, 1)
            ];
        }

        public string DeviceId { get; }

        public bool ShowAutoConnectOption { get; }

        /// <summary>
        /// The toolkit generates the notifying AutoConnectNextTime property from this field;
        /// Confirm passes its value at the moment of confirmation.
        /// </summary>
        [ObservableProperty]
        private bool _autoConnectNextTime;

        /// <summary>
        /// ShowAutoConnectOption is get-only, so the choice between these two resource strings is
        /// fixed for the life of the instance.
        /// </summary>
        public string AutoConnectText => ShowAutoConnectOption
            ? Strings.NetCollab_PhoneAutoConnectContent
            : Strings.NetCollab_AutoConnect;

        public string ConfirmText => Strings.NetCollab_Confirm;

        public string CancelText => Strings.NetCollab_Cancel;

        public ICommand ConfirmCommand { get; }

        public ICommand CancelCommand { get; }

        public ICommand CloseCommand { get; }

        public IReadOnlyList<PromptNotificationButton> Buttons { get; }

        private void Confirm()
        {
            if (_completed)
            {
                return;
            }

            // The flag is set before the callback runs, so a command invoked again from inside the
            // callback also returns early.
            _completed = true;
            _confirmAction(AutoConnectNextTime);
        }

        private void Cancel()
        {
            if (_completed)
            {
                return;
            }

            _completed = true;
            _cancelAction();
        }

        private void Close()
        {
            if (_completed)
            {
                return;
            }

            _completed = true;
            _closeAction();
        }
    }
}
