/*
 * Gives a TV device page its view model while it is loaded: unloading disposes the model and
 * clears DataContext, and a later load builds a fresh one from the kept device.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Controls;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.ViewModels;

namespace RenroRix.ControlCenter.Views.SubViews;

public partial class TVDevicePage : UserControl
{
    /// <summary>
    /// Kept so a reload after an unload can rebuild the model.
    /// </summary>
    private readonly DeviceModel _device;

    public TVDevicePage(DeviceModel device)
    {
        _device = device;
        InitializeComponent();
        DataContext = new TVDeviceViewModel(device);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Null only after an unload, so a reload gets a new model.
        if (DataContext == null)
        {
            DataContext = new TVDeviceViewModel(_device);
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        (DataContext as IDisposable)?.Dispose();
        DataContext = null;
    }
}
