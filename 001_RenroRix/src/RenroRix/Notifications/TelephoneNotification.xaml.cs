/*
 * Code-behind for a telephone notification control: on load it swaps its DataContext from the
 * hosting NotificationItem to the view model carried in ExtraData, and on height changes calls
 * NotificationService.Reposition.
 */
using System.Windows.Controls;

namespace RenroRix.Notifications
{
    /// <summary>
    /// 电话通知控件
    /// </summary>
    public partial class TelephoneNotificationControl : UserControl
    {
        public TelephoneNotificationControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // 从 NotificationItem 的 ExtraData 获取 ViewModel
            if (DataContext is NotificationItem item && item.ExtraData is TelephoneNotificationViewModel vm)
            {
                // If ExtraData holds anything else, the NotificationItem stays the DataContext.
                DataContext = vm;
            }
        }

        private void OnSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Width-only changes are ignored, since only a height change triggers repositioning.
            if (e.HeightChanged)
            {
                NotificationService.Instance.Reposition();
            }
        }
    }
}
