/*
 * Code-behind for a simple window whose close button just closes it.
 */
namespace RenroRix.Popups.Views;

using System.Windows;

public partial class CameraInfoWindow
{
    public CameraInfoWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
