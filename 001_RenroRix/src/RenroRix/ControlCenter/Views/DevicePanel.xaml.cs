/*
 * Opens the device center when the card is clicked, but only while the view model reports no
 * devices.
 */
using System.Windows.Controls;
using RenroRix.ControlCenter.ViewModels;

namespace RenroRix.ControlCenter.Views;

/// <summary>
/// DevicePanel.xaml 的交互逻辑
/// </summary>
public partial class DevicePanel : UserControl
{
    public DevicePanel()
    {
        InitializeComponent();
    }

    private void OnDeviceCenterCardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is not ControlCenterViewModel vm)
        {
            return;
        }

        // With devices present, the click does nothing here.
        if (vm.HasDevices)
        {
            return;
        }

        vm.OpenDeviceCenterCommand.Execute(null);
    }
}
