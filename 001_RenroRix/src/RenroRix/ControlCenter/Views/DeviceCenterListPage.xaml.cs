/*
 * Hosts a device list view model for the given cluster type and watches its two device
 * collections. After any change to either collection it waits for a complete layout pass while the
 * page is visible, then calls Mouse.Synchronize so hover state matches the rearranged items.
 * Cleanup detaches every handler, clears the pending flag and disposes the view model.
 */
using System;
using System.Windows.Controls;
using RenroRix.Logging;
using RenroRix.ControlCenter.ViewModels;
using System.Windows;
using System.Windows.Input;
using RenroRix.ControlCenter.Models;
using System.Collections.Specialized;

namespace RenroRix.ControlCenter.Views;

/// <summary>
/// DeviceCenterListPage.xaml 的交互逻辑
/// </summary>
public partial class DeviceCenterListPage : UserControl
{
    private readonly DeviceCenterListViewModel _viewModel;
    /// <summary>
    /// Set between a collection change and the matching layout pass, so a burst of changes adds
    /// only one LayoutUpdated subscription.
    /// </summary>
    private bool _mouseSynchronizationPending;

    public ICommand HelpCommand => _viewModel.OpenHelpCommand;
    /// <summary>
    /// The help button appears only on the unclustered list.
    /// </summary>
    public bool ShowHelpButton => _viewModel.ClusterType == DeviceListClusterType.None;

    public DeviceCenterListPage(DeviceListClusterType clusterType = DeviceListClusterType.None)
    {
        AppLog.Info($"[DeviceCenterListPage] Constructor: clusterType={clusterType}");
        InitializeComponent();
        _viewModel = new DeviceCenterListViewModel(clusterType);
        DataContext = _viewModel;
        _viewModel.CommonDevices.CollectionChanged += OnDeviceGroupChanged;
        _viewModel.MyDevices.CollectionChanged += OnDeviceGroupChanged;
        AppLog.Info($"[DeviceCenterListPage] Constructor done");
    }

    private void OnDeviceGroupChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A subscription is already waiting, so further changes need nothing more.
        if (_mouseSynchronizationPending)
        {
            return;
        }

        _mouseSynchronizationPending = true;
        LayoutUpdated += OnDeviceGroupsLayoutUpdated;
    }

    private void OnDeviceGroupsLayoutUpdated(object? sender, EventArgs e)
    {
        // LayoutUpdated fires on every pass; the handler stays attached until the page is visible
        // and fully measured and arranged.
        if (!IsVisible || !IsMeasureValid || !IsArrangeValid)
        {
            return;
        }

        LayoutUpdated -= OnDeviceGroupsLayoutUpdated;
        _mouseSynchronizationPending = false;

        Mouse.Synchronize();
    }

    public void Cleanup()
    {
        _viewModel.CommonDevices.CollectionChanged -= OnDeviceGroupChanged;
        _viewModel.MyDevices.CollectionChanged -= OnDeviceGroupChanged;
        // Also covers a change that arrived without a completed layout pass afterwards.
        LayoutUpdated -= OnDeviceGroupsLayoutUpdated;
        _mouseSynchronizationPending = false;
        _viewModel.Dispose();
    }
}
