/*
 * Shows a modal confirmation asking whether to stop a transfer in progress. Confirming sets
 * DialogResult to true; the close and keep buttons set it to false. The parameterless constructor
 * keeps the texts from the markup, while passing true swaps in the receiving wording.
 */
using System.Windows;

namespace RenroRix.LanviRa.Views;

public partial class LanviRaCancelTransferDialog : Window
{
    public LanviRaCancelTransferDialog()
        : this(false)
    {
    }

    public LanviRaCancelTransferDialog(bool isReceiving)
    {
        InitializeComponent();

        // Only the receiving case replaces texts; otherwise the markup's texts are kept.
        if (isReceiving)
        {
            TransferDirectionTitleText.Text = RenroRix.Resources.Strings.LanviRa_CancelReceive;
            ConfirmCancelButton.Content = RenroRix.Resources.Strings.LanviRa_TerminateReceiving;
            KeepTransferButton.Content = RenroRix.Resources.Strings.LanviRa_KeepReceiving;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog, which then returns this
        // value.
        DialogResult = false;
    }

    private void OnKeepSendingClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnConfirmCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
