/*
 * Shows a driver-update window for one device and relays the user's choice through
 * UpdateRequested, together with that device's id. The window and its device id are held as a
 * pair. A request for the device already shown only re-activates the window, while a different
 * device replaces it. Close and the window's Closed event both clear the pair.
 */
using System;
using System.Text.Json;
using RenroRix.Popups.Views;

namespace RenroRix.Popups.Handlers;

public sealed class MiracastDriverUpdateHandler : IPopupHandler
{
    private MiracastDriverUpdateWindow? _window;
    private string? _deviceId;

    public PopupType Type => PopupType.DriverUpdate;

    public event Action<string, bool>? UpdateRequested;

    public void Show(JsonElement? data)
    {
        string? deviceId = ReadDeviceId(data);
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            AppLog.Warn("Miracast driver update popup ignored: deviceId is missing");
            return;
        }

        if (_window is { IsVisible: true })
        {
            if (string.Equals(_deviceId, deviceId, StringComparison.Ordinal))
            {
                _window.Activate();
                return;
            }

            Close();
        }

        _deviceId = deviceId;
        MiracastDriverUpdateWindow window = new();
        window.DecisionMade += OnDecisionMade;
        window.Closed += OnWindowClosed;
        _window = window;
        window.Show();
        window.Activate();
    }

    public void Close()
    {
        MiracastDriverUpdateWindow? window = _window;
        // State is cleared and handlers detached before Dismiss, so any Closed event raised by the
        // dismissal does not reach OnWindowClosed.
        _window = null;
        _deviceId = null;
        if (window is null)
        {
            return;
        }

        window.DecisionMade -= OnDecisionMade;
        window.Closed -= OnWindowClosed;
        window.Dismiss();
    }

    private void OnDecisionMade(bool cancel)
    {
        string? deviceId = _deviceId;
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            // The bool is passed on exactly as the window reported it.
            UpdateRequested?.Invoke(deviceId, cancel);
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is not MiracastDriverUpdateWindow window)
        {
            return;
        }

        window.DecisionMade -= OnDecisionMade;
        window.Closed -= OnWindowClosed;
        // An older window that closes late still has its handlers detached, but it must not clear
        // the state of the current window.
        if (!ReferenceEquals(_window, window))
        {
            return;
        }

        _window = null;
        _deviceId = null;
    }

    /// <summary>
    /// "deviceId" takes precedence over "idhash". A present property that is neither a string nor
    /// null makes GetString throw.
    /// </summary>
    private static string? ReadDeviceId(JsonElement? data)
    {
        if (data is not { ValueKind: JsonValueKind.Object } root)
        {
            return null;
        }

        if (root.TryGetProperty("deviceId", out JsonElement value))
        {
            return value.GetString();
        }

        return root.TryGetProperty("idhash", out JsonElement legacy)
            ? legacy.GetString()
            : null;
    }
}
