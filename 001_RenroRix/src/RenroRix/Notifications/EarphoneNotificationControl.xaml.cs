/*
 * When loaded, the earphone card replaces a NotificationItem DataContext with the
 * EarphoneNotificationViewModel carried in ExtraData, so the bindings target the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenroRix.Notifications;

public partial class EarphoneNotificationControl : UserControl
{
    public EarphoneNotificationControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // After the swap the DataContext is no longer a NotificationItem, so any later Loaded
        // event leaves it unchanged.
        if (DataContext is NotificationItem notification && notification.ExtraData is EarphoneNotificationViewModel viewModel)
        {
            DataContext = viewModel;
        }
    }
}
