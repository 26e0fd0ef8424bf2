/*
 * Binds the page to a car view model built from the given device; unload disposes and clears that
 * view model, and a later load builds a new one from the kept device.
 */
using System.Windows;
using System.Windows.Controls;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.ViewModels;

namespace RenroRix.ControlCenter.Views.SubViews;

public partial class CarDevicePage : UserControl
{
    private readonly DeviceModel _device;

    public CarDevicePage(DeviceModel device)
    {
        _device = device;
        InitializeComponent();
        DataContext = new CarDeviceViewModel(device);

        // Only rebuilds when an earlier unload left the DataContext null.
        Loaded += (_, _) =>
        {
            if (DataContext == null)
                DataContext = new CarDeviceViewModel(_device);
        };

        Unloaded += (_, _) => { (DataContext as IDisposable)?.Dispose(); DataContext = null; };
    }
}
