/*
 * Shows the mode-choice window for a TV device. The device is the one named in the payload, or
 * else the first TV device, and the starting mode comes from the payload or defaults to Clone. One
 * window and one view model are held at a time. Confirming a mode closes the window and then
 * raises ModeConfirmed with the device id. Opening and closing are reported to the Miracast
 * runtime service as visibility changes. OnWindowClosed is the single place that detaches handlers
 * and resets state.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Popups.Models;
using RenroRix.Popups.ViewModels;
using RenroRix.Popups.Views;
using RenroRix.Services.Miracast;

namespace RenroRix.Popups.Handlers;

public class MiracastModeHandler : IPopupHandler
{
    private string _deviceId = string.Empty;
    private Window? _window;
    private MiracastModeViewModel? _viewModel;

    public PopupType Type => PopupType.MiracastMode;

    public event Action<string, MiracastModeType>? ModeConfirmed;

    public void Show(JsonElement? data)
    {
        // 如果已有窗口打开，激活它
        if (_window is { IsVisible: true })
        {
            _window.Activate();
            return;
        }

        DeviceModel? device = null;
        MiracastModeType defaultMode = MiracastModeType.Clone;

        // The id must match a TV device. An unknown id, or one that belongs to a non-TV device,
        // falls back to the first TV device below.
        if (data.HasValue && data.Value.TryGetProperty("deviceId", out JsonElement deviceIdElem))
        {
            string? deviceId = deviceIdElem.GetString();
            device = DeviceService.Instance.Devices.FirstOrDefault(d => d.Id == deviceId && d.DeviceType == DeviceType.TV);
        }

        if (data.HasValue && data.Value.TryGetProperty("defaultMode", out JsonElement defaultModeElem))
        {
            // Parses the string as an enum value. Anything unparsable keeps Clone.
            if (Enum.TryParse<MiracastModeType>(defaultModeElem.GetString(), out MiracastModeType parsedMode))
            {
                defaultMode = parsedMode;
            }
        }

        if (device is null)
        {
            device = DeviceService.Instance.Devices.FirstOrDefault(d => d.DeviceType == DeviceType.TV);
        }

        if (device is null)
        {
            AppLog.Warn("No TV device found for mirast mode popup");
            return;
        }

        _viewModel = new MiracastModeViewModel();
        _viewModel.Initialize(device, defaultMode);
        _deviceId = device.Id;
        _viewModel.ModeConfirmed += OnModeConfirmed;

        _window = new MiracastModeWindow(_viewModel);
        _window.Closed += OnWindowClosed;
        _window.Show();
        _window.Activate();
        // The task is discarded and errors are logged inside the helper, so Show does not wait on
        // the runtime service.
        _ = NotifyWindowVisibilityAsync(visible: true, _deviceId);
    }

    public void Close()
    {
        // Closing the window raises Closed. That runs OnWindowClosed, which detaches handlers,
        // resets state and reports the window as hidden.
        _window?.Close();
    }

    private void OnModeConfirmed(MiracastModeType modeType)
    {
        // Read before Close, because Close leads to OnWindowClosed, which sets _viewModel to null.
        string? deviceId = _viewModel?.Device?.Id;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        Close();
        ModeConfirmed?.Invoke(deviceId, modeType);
    }

    internal void CloseForDevice(string deviceId)
    {
        // Matches ids through the runtime service's equivalence check rather than plain string
        // equality.
        if (!string.IsNullOrWhiteSpace(_deviceId)
            && MiracastRuntimeService.Instance.AreDeviceIdsEquivalent(_deviceId, deviceId))
        {
            Close();
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Captured before the fields are reset, so the hidden notification still knows which
        // device it belongs to.
        string deviceId = _deviceId;
        if (_viewModel is not null)
        {
            _viewModel.ModeConfirmed -= OnModeConfirmed;
        }

        if (_window is not null)
        {
            _window.Closed -= OnWindowClosed;
        }

        _window = null;
        _viewModel = null;
        _deviceId = string.Empty;
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            _ = NotifyWindowVisibilityAsync(visible: false, deviceId);
        }
    }

    /// <summary>
    /// A false result is logged as rejected and any exception as failed, with the id and message
    /// masked. Nothing is rethrown, because callers discard the task.
    /// </summary>
    private static async Task NotifyWindowVisibilityAsync(bool visible, string? deviceId)
    {
        try
        {
            bool delivered = await MiracastRuntimeService.Instance
                .NotifyWindowVisibilityAsync(visible, deviceId, CancellationToken.None);
            if (!delivered)
            {
                AppLog.Warn(
                    $"Miracast mode popup visibility notification rejected: " +
                    $"visible={visible}, deviceId={AppLog.MaskDeviceId(deviceId)}");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn(
                $"Miracast mode popup visibility notification failed: " +
                $"visible={visible}, deviceId={AppLog.MaskDeviceId(deviceId)}, " +
                $"errorType={ex.GetType().Name}, error={AppLog.MaskMessage(ex.Message)}");
        }
    }
}
