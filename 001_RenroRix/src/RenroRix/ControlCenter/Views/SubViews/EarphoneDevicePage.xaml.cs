/*
 * Gives the earphone page a view model made from the passed device, releasing it on unload and
 * making a fresh one from the stored device on the next load.
 */
using System.Windows;
using System.Windows.Controls;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.ViewModels;

namespace RenroRix.ControlCenter.Views.SubViews;

public partial class EarphoneDevicePage : UserControl
{
    private readonly DeviceModel _device;

    public EarphoneDevicePage(DeviceModel device)
    {
        _device = device;
        InitializeComponent();
        DataContext = new EarphoneDeviceViewModel(device);

        Loaded += (_, _) =>
        {
            if (DataContext == null)
                DataContext = new EarphoneDeviceViewModel(_device);
        };

        Unloaded += (_, _) => { (DataContext as IDisposable)?.Dispose(); DataContext = null; };
    }
}
