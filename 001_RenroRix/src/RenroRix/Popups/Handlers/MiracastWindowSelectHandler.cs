/*
 * Shows the window picker for the TV device named in the payload. It raises WindowSelected with
 * the device id and the chosen window handle. There is no fallback device: a missing id or an
 * unknown device only logs a warning. The window and view model are held together. Cleanup is the
 * shared teardown for both Close and the window's own Closed event. Visibility changes are
 * reported to the Miracast runtime service.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Popups.ViewModels;
using RenroRix.Popups.Views;
using RenroRix.Services.Miracast;

namespace RenroRix.Popups.Handlers;

/// <summary>
/// Miracast 局部窗口选择 popup 处理器。
/// </summary>
public sealed class MiracastWindowSelectHandler : IPopupHandler
{
    private Window? _window;
    private MiracastWindowSelectViewModel? _viewModel;

    public PopupType Type => PopupType.MiracastWindowSelect;

    public event Action<string, ulong>? WindowSelected;

    public void Show(JsonElement? data)
    {
        if (_window is { IsVisible: true })
        {
            _window.Activate();
            return;
        }

        string? deviceId = data is { } root && root.TryGetProperty("deviceId", out JsonElement element)
            ? element.GetString()
            : null;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            AppLog.Warn("Miracast window selector requires deviceId");
            return;
        }

        DeviceModel? device = DeviceService.Instance.Devices.FirstOrDefault(
            item => item.Id == deviceId && item.DeviceType == DeviceType.TV);
        if (device is null)
        {
            AppLog.Warn(
                "Miracast window selector device not found: " +
                AppLog.MaskDeviceId(deviceId));
            return;
        }

        _viewModel = new MiracastWindowSelectViewModel(device);
        _viewModel.WindowConfirmed += OnWindowConfirmed;
        _window = new MiracastWindowSelectWindow(_viewModel);
        _window.Closed += OnWindowClosed;
        _window.Show();
        _window.Activate();
        // Visibility is reported before loading starts. LoadAsync is called without await, so Show
        // returns at once.
        _ = NotifyWindowVisibilityAsync(visible: true, device.Id);
        _viewModel.LoadAsync();
    }

    public void Close()
    {
        // Closing goes through the view model's close coordinator before state is torn down. If
        // the coordinator closes the window synchronously, Cleanup has already run from
        // OnWindowClosed. This second call then finds both fields null and sends no second hidden
        // notification.
        _viewModel?.CloseCoordinator.CloseFromRuntime();
        Cleanup();
    }

    private void OnWindowConfirmed(ulong hwnd)
    {
        DeviceModel? device = _viewModel?.Device;
        if (device is null)
        {
            return;
        }

        // The window is not closed here on confirmation; only the device id and handle are
        // forwarded.
        WindowSelected?.Invoke(device.Id, hwnd);
    }

    private void OnWindowClosed(object? sender, EventArgs e) => Cleanup();

    internal void CloseForDevice(string deviceId)
    {
        DeviceModel? device = _viewModel?.Device;
        if (device is not null
            && MiracastRuntimeService.Instance.AreDeviceIdsEquivalent(device.Id, deviceId))
        {
            Close();
        }
    }

    private void Cleanup()
    {
        // Captured before the fields are cleared. It is null when no view model is held, so a
        // repeated Cleanup reports nothing.
        string? deviceId = _viewModel?.Device.Id;
        if (_viewModel is not null)
        {
            _viewModel.WindowConfirmed -= OnWindowConfirmed;
        }

        if (_window is not null)
        {
            _window.Closed -= OnWindowClosed;
        }

        _viewModel = null;
        _window = null;
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            _ = NotifyWindowVisibilityAsync(visible: false, deviceId);
        }
    }

    /// <summary>
    /// A false result is logged as rejected and any exception as failed, with the id and message
    /// masked. Nothing is rethrown, because every caller discards the returned task.
    /// </summary>
    private static async Task NotifyWindowVisibilityAsync(bool visible, string deviceId)
    {
        try
        {
            bool delivered = await MiracastRuntimeService.Instance
                .NotifyWindowVisibilityAsync(visible, deviceId, CancellationToken.None);
            if (!delivered)
            {
                AppLog.Warn(
                    $"Miracast window selector visibility notification rejected: " +
                    $"visible={visible}, deviceId={AppLog.MaskDeviceId(deviceId)}");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn(
                $"Miracast window selector visibility notification failed: " +
                $"visible={visible}, deviceId={AppLog.MaskDeviceId(deviceId)}, " +
                $"errorType={ex.GetType().Name}, error={AppLog.MaskMessage(ex.Message)}");
        }
    }
}
