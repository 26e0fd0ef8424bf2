/*
 * Lists pads that can take a share and swaps the list for a loading indicator once a share is
 * requested. A request comes from SelectCommand, or is made automatically on load when there is
 * exactly one pad. Both paths pass the Id to the caller's OnConfirmShare callback and set
 * _waitingForConnection. Callers then feed AddOrUpdateDevice and RemoveDevice, which edit Devices
 * but leave the loading view up while that flag is set.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.Controls;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.Views.SubViews;

/// <summary>
/// Pad共享窗口的第一页 - 显示可用的Pad设备列表
/// </summary>
public partial class PadShareEdgePage : UserControl
{
    public ObservableCollection<DeviceModel> Devices { get; }

    public ICommand SelectCommand { get; }

    /// <summary>
    /// 窗口关闭回调
    /// </summary>
    public Action? OnWindowClosed { get; set; }

    /// <summary>
    /// 确认分享回调(点击立即分享时触发，同时触发连接请求)
    /// </summary>
    public Action<string>? OnConfirmShare { get; set; }
    public Action<string>? OnStartShare { get; set; }
    /// <summary>
    /// 本地等待标志：标记正在等待Pad连接
    /// </summary>
    private bool _waitingForConnection;

    public PadShareEdgePage(IEnumerable<DeviceModel> devices)
    {
        Devices = new ObservableCollection<DeviceModel>();
        InitializeComponent();
        SelectCommand = new RelayCommand<DeviceModel>(OnDeviceSelected);

        // Called only from here, so the brushes follow the theme at construction and not any later
        // change.
        UpdateThemeColors();

        foreach (var device in devices)
        {
            Devices.Add(device);
        }

        DataContext = this;
        Loaded += OnPageLoaded;
    }

    /// <summary>
    /// 根据主题更新动态主题色
    /// </summary>
    private void UpdateThemeColors()
    {
        var isDark = ThemeManager.Instance.IsDark;

        // IconFillBrush 卡片内图标填充色
        var fillColor = isDark
            ? Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF) // 暗色 10%透明度
            : Color.FromArgb(0xB2, 0xFF, 0xFF, 0xFF); // 亮色 70%透明度

        // Stored in this page's Resources, so these keys take precedence over same-key resources
        // from ancestors for elements inside the page.
        Resources["EdgeDeviceIconFillBrush"] = new SolidColorBrush(fillColor);

        // IconHoverBrush 卡片悬停时图标填充色
        var hoverColor = isDark
            ? Color.FromArgb(0xFF, 0x47, 0x8F, 0xFF) // 暗色 #FF478FFF
            : Color.FromArgb(0xFF, 0x34, 0x82, 0xFF); // 亮色 #FF3482FF

        Resources["EdgeDeviceIconHoverBrush"] = new SolidColorBrush(hoverColor);
    }

    /// <summary>
    /// 设备选中 - 调用共享方法
    /// </summary>
    private void OnDeviceSelected(DeviceModel? device)
    {
        // A null device or blank Id is ignored, and no share starts.
        if (device == null || string.IsNullOrWhiteSpace(device.Id))
        {
            return;
        }

        // Only the last four characters of the Id are logged; an Id of four or fewer characters is
        // logged whole.
        AppLog.Info($"[PadShareEdgePage] Device selected: ****{(device.Id.Length > 4 ? device.Id[^4..] : device.Id)}");

        // Set before the callback, so device updates made while it runs don't bring the list back.
        _waitingForConnection = true;
        OnConfirmShare?.Invoke(device.Id);
            ShowLoading();
    }
    /// <summary>
    /// 页面加载时触发
    /// </summary>
    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        AppLog.Info($"[PadShareEdgePage] OnPageLoaded, device count: {Devices.Count}");

        // With exactly one pad the share is confirmed without a user choice; with none, the
        // indicator shows until AddOrUpdateDevice brings a device.
        if (Devices.Count == 1)
        {
            var singleDevice = Devices[0];
            // Id?.Length is null for a null Id, so the comparison is false and the Id is logged as
            // is.
            AppLog.Info($"[PadShareEdgePage] Single device, confirm share: ****{(singleDevice.Id?.Length > 4 ? singleDevice.Id[^4..] : singleDevice.Id)}");
            if (!string.IsNullOrWhiteSpace(singleDevice.Id))
            {
                _waitingForConnection = true;
                OnConfirmShare?.Invoke(singleDevice.Id);
            }
            // The loading view is shown even when the Id was blank and nothing was requested.
            LoadingIndicator.Visibility = Visibility.Visible;
            DevicesList.Visibility = Visibility.Collapsed;
        }
        else if (Devices.Count > 1)
        {
            SetListVisible();
        }
        else
        {
            LoadingIndicator.Visibility = Visibility.Visible;
            DevicesList.Visibility = Visibility.Collapsed;
        }
    }

    public void AddOrUpdateDevice(DeviceModel device)
    {
        if (device == null || string.IsNullOrWhiteSpace(device.Id))
        {
            return;
        }

        var existingIndex = FindDeviceIndex(device.Id);
        if (existingIndex >= 0)
        {
            // Replacing in place keeps the entry's position; the lookup ignores case, so an
            // incoming "ab" replaces "AB".
            Devices[existingIndex] = device;
        }
        else
        {
            Devices.Add(device);
        }

        // Once a share was requested, the loading view stays however the list changes.
        if (!_waitingForConnection)
        {
            SetListVisible();
        }
    }

    public void RemoveDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        var existingIndex = FindDeviceIndex(deviceId);
        if (existingIndex >= 0)
        {
            Devices.RemoveAt(existingIndex);
        }

        // Goes back to loading only when the last device is gone and no share is pending.
        if (!_waitingForConnection && Devices.Count == 0)
        {
            LoadingIndicator.Visibility = Visibility.Visible;
            DevicesList.Visibility = Visibility.Collapsed;
        }
    }

    public void ShowLoading()
    {
        _waitingForConnection = true;
            LoadingIndicator.Visibility = Visibility.Visible;
            DevicesList.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Linear search with ordinal case-insensitive matching; returns -1 when no Id matches.
    /// </summary>
    private int FindDeviceIndex(string deviceId)
    {
        for (int i = 0; i < Devices.Count; i++)
        {
            if (string.Equals(Devices[i].Id, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private void SetListVisible()
    {
            LoadingIndicator.Visibility = Visibility.Collapsed;
            DevicesList.Visibility = Visibility.Visible;
    }
}
