namespace RenroRix.Notifications
{
    /// <summary>
    /// 电话通知控件服务
    /// 负责电话通知的显示和管理
    /// </summary>
    public static class TelephoneNotificationService
    {
        /// <summary>
        /// 显示来电通知
        /// </summary>
        /// <param name="viewModel">电话通知 ViewModel</param>
        /// <returns>通知项</returns>
        public static NotificationItem Show(TelephoneNotificationViewModel viewModel)
        {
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
    }
}
