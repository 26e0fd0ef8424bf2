/*
 * Keeps a single exit confirmation window and re-raises its confirmation as this handler's
 * ExitConfirmed event.
 */
using System.Text.Json;
using System.Windows;
using RenroRix.Popups.Views;

namespace RenroRix.Popups.Handlers;

/// <summary>
/// Exit confirmation dialog handler.
/// </summary>
public class ExitConfirmHandler : IPopupHandler
{
    /// <summary>
    /// Occurs when exit is confirmed.
    /// </summary>
    public event Action? ExitConfirmed;

    public PopupType Type => PopupType.ExitConfirm;

    private Window? _window;

    public void Show(JsonElement? data)
    {
        if (_window is { IsVisible: true })
        {
            _window.Activate();
            return;
        }
        
        _window = new ExitConfirmWindow();
        // Clearing the field on Closed makes the next Show create a fresh window.
        _window.Closed += (_, _) => _window = null;
        
        var window = _window as ExitConfirmWindow;
        if (window != null)
        {
            // On confirm, the window closes first, which clears _window through Closed; only then
            // are subscribers told to exit.
            window.ExitConfirmed += () =>
            {
                _window?.Close();
                ExitConfirmed?.Invoke();
            };
        }
        
        _window.Show();
        _window.Activate();
    }

    public void Close()
    {
        _window?.Close();
        _window = null;
    }
}
