/*
 * Keeps at most one earphone pop-up notification alive, sharing its notification item, view model
 * and device in static fields that every method reads or clears. Show replaces any open pop-up,
 * picks a device, wires the view model's events and hands a 30-second, hover-pausable item to the
 * notification service. UpdateConnectState pushes a new state into the view model and then
 * rewrites the item's text from it. Every close path (explicit Close, the view model's close
 * request, navigation, timeout) runs Cleanup first so the view model's handlers are detached
 * before the fields are cleared.
 */
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.Views;
using RenroRix.Logging;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

public static class EarphoneNotificationService
{
    private static readonly AppLogger _log = AppLog.For<EarphoneNotificationHelper>();

    private static NotificationItem? _currentNotification;
    private static EarphoneNotificationViewModel? _viewModel;
    private static DeviceModel? _currentDevice;

    public static void Show(DeviceModel? device = null)
    {
        if (_currentNotification != null)
        {
            _log.Info($"Replacing existing earphone notification for device: {_currentDevice?.Name}");
            // Cleanup runs before the service closes the old item, so the old view model stops
            // raising events into this class.
            var oldItem = _currentNotification;
            Cleanup();
            NotificationService.Instance.Close(oldItem);
            _currentNotification = null;
            _currentDevice = null;
        }

        // With no argument, the first Earphone device in the service list is used; if there is
        // none, nothing is shown.
        device ??= DeviceService.Instance.Devices.FirstOrDefault(d => d.DeviceType == DeviceType.Earphone);
        if (device == null)
        {
            _log.Warn("No earphone device found for notification");
            return;
        }

        _currentDevice = device;
        // Each Show builds a fresh view model; the handlers subscribed here are removed in
        // Cleanup.
        _viewModel = new EarphoneNotificationViewModel(SmartShareService.Instance);
        _viewModel.Initialize(device);
        _viewModel.NavigateToDeviceDetail += OnNavigateToDeviceDetail;
        _viewModel.CloseRequested += OnCloseRequested;

        _currentNotification = new NotificationItem
        {
            Type = NotificationType.EarphonePop,
            Title = device.Name,
            Content = GetStatusText(_viewModel),
            TimeoutSeconds = 30,
            PauseOnHover = true,
            AutoCloseOnTimeout = true,
            OnTimeout = OnTimeout,
            PopupWidth = 220,
            ExtraData = _viewModel
        };

        NotificationService.Instance.Show(_currentNotification);
        _log.Info($"Earphone notification shown: {device.Name}");
    }

    public static void Close()
    {
        if (_currentNotification != null)
        {
            Cleanup();
            NotificationService.Instance.Close(_currentNotification);
            _currentNotification = null;
        }
    }

    public static void UpdateConnectState(EarphoneConnectState state)
    {
        // With no notification shown, the state change is ignored entirely.
        if (_viewModel != null)
        {
            _viewModel.UpdateConnectState(state);

            if (_currentNotification != null)
            {
                NotificationService.Instance.Update(_currentNotification, item =>
                {
                    item.Content = GetStatusText(_viewModel);
                });
            }
        }
    }

    private static string GetStatusText(EarphoneNotificationViewModel viewModel)
    {
        // Flags are checked in this fixed order and the first true one wins, so a model with both
        // ShowConnected and ShowConnecting set yields the connected text; none set yields an empty
        // string.
        if (viewModel.ShowConnected) return "已连接";
        if (viewModel.ShowDisconnected) return "未连接";
        if (viewModel.ShowConnecting) return "连接中...";
        if (viewModel.ShowCloudConnecting) return "星河云连接中";
        if (viewModel.ShowHoldChargingBox) return "请按下充电盒按钮";
        if (viewModel.ShowConnectFailed) return "连接失败";
        return "";
    }

    private static void OnNavigateToDeviceDetail(DeviceModel device)
    {
        _log.Info($"Navigate to earphone detail: {device.Name}");
        var controlCenter = ControlCenterWindow.GetInstance();
        if (controlCenter != null)
        {
            controlCenter.ShowSubPanel(PageKey.DeviceEarphone, device.Name, device);
        }
        // Close runs even when no control center window exists.
        Close();
    }

    private static void OnCloseRequested()
    {
        Close();
    }

    private static void OnTimeout()
    {
        _log.Info("Earphone notification timeout");
        Cleanup();
        _currentNotification = null;
        _currentDevice = null;
    }

    private static void Cleanup()
    {
        // A second call finds the view model null and does nothing.
        if (_viewModel != null)
        {
            _viewModel.Cleanup();
            _viewModel.NavigateToDeviceDetail -= OnNavigateToDeviceDetail;
            _viewModel.CloseRequested -= OnCloseRequested;
            _viewModel = null;
        }
    }

    /// <summary>
    /// Only serves as the type argument for the logger category.
    /// </summary>
    private class EarphoneNotificationHelper
    {
    }
}
