/*
 * Keeps a single camera info window: Show while it is visible only brings it forward; otherwise it
 * builds and shows a new one.
 */
using System.Text.Json;
using System.Windows;
using RenroRix.Popups.Views;

namespace RenroRix.Popups.Handlers;

/// <summary>
/// Opens the camera info popup window.
/// </summary>
public class CameraInfoHandler : IPopupHandler
{
    public PopupType Type => PopupType.CameraInfo;

    private Window? _window;

    public void Show(JsonElement? data)
    {
        if (_window is { IsVisible: true })
        {
            _window.Activate();
            return;
        }
        _window = new CameraInfoWindow();
        // Clearing the field on Closed lets the next Show build a new window.
        _window.Closed += (_, _) => _window = null;
        _window.Show();
        _window.Activate();
    }

    public void Close()
    {
        _window?.Close();
        _window = null;
    }
}
