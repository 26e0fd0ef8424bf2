/*
 * Close button for the audio-share card: it runs the item's own CloseCommand when it can execute,
 * and otherwise asks NotificationService to close the item.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenroRix.Notifications;

public partial class AudioShareNotificationControl : UserControl
{
    public AudioShareNotificationControl()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not NotificationItem item) return;

        if (item.CloseCommand?.CanExecute(null) == true)
            item.CloseCommand.Execute(null);
        else
            NotificationService.Instance.Close(item);
    }
}
