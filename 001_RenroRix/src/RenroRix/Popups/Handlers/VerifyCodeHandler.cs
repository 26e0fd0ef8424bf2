/*
 * Shows one verification-code popup for a TV device and reports what happens to it through the
 * submitted, timed-out and cancelled events. Show picks the device, builds the view model and
 * window, and connects the view-model events to the private handlers. The window's Closed handler
 * disconnects them and clears the shared _window, _viewModel and _isSystemClose state.
 * Verification results are passed to the UI dispatcher and applied only when they match the device
 * being shown.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Popups.ViewModels;
using RenroRix.Popups.Views;
using RenroRix.Services.SmartShare;

namespace RenroRix.Popups.Handlers;

public class VerifyCodeHandler : IPopupHandler
{
    private Window? _window;
    private VerifyCodeViewModel? _viewModel;
    /// <summary>
    /// Close sets this just before closing the window, so the Closed handler can tell a close made
    /// by the handler from a direct close of the window. The Closed handler resets it after every
    /// close.
    /// </summary>
    private bool _isSystemClose;

    public PopupType Type => PopupType.VerifyCode;

    public event Action<string, string>? VerifyCodeSubmitted;

    public event Action<string>? VerifyCodeTimedOut;

    public event Action<string>? VerifyCodeCancelled;

    public void Show(JsonElement? data)
    {
        // 如果已有窗口打开，激活它
        if (_window is { IsVisible: true })
        {
            // When the window is already visible, a second Show only brings it to the front and
            // ignores the new data.
            _window.Activate();
            return;
        }

        DeviceModel? device = null;

        // 如果提供了 deviceId，查找对应的设备
        if (data.HasValue && data.Value.TryGetProperty("deviceId", out JsonElement deviceIdElement))
        {
            string? deviceId = deviceIdElement.GetString();
            // If the deviceId matches no TV device, the code does not fail here. It falls through
            // to the first TV device below.
            device = DeviceService.Instance.Devices.FirstOrDefault(d => d.Id == deviceId && d.DeviceType == DeviceType.TV);
        }

        // 默认使用第一个 TV 设备
        device ??= DeviceService.Instance.Devices.FirstOrDefault(d => d.DeviceType == DeviceType.TV);

        if (device is null)
        {
            AppLog.Warn("No TV device found for verify code popup");
            return;
        }

        // 创建 ViewModel 和窗口
        _viewModel = new VerifyCodeViewModel();
        _viewModel.Initialize(device);

        // 订阅提交事件
        _viewModel.VerifyCodeSubmitted += OnVerifyCodeSubmitted;
        _viewModel.CountdownFinished += OnCountdownFinished;

        _window = new VerifyCodeWindow(_viewModel);
        _window.Closed += (_, _) =>
        {
            if (_viewModel is not null)
            {
                _viewModel.StopCountdown();
                _viewModel.VerifyCodeSubmitted -= OnVerifyCodeSubmitted;
                _viewModel.CountdownFinished -= OnCountdownFinished;
                // Only a close that did not go through Close reports cancellation. If the device
                // has no id, an empty id is sent.
                if (!_isSystemClose)
                {
                    VerifyCodeCancelled?.Invoke(_viewModel.Device?.Id ?? string.Empty);
                }
            }

            _window = null;
            _viewModel = null;
            _isSystemClose = false;
        };

        _window.Show();
        _window.Activate();
    }

    public void Close()
    {
        // 由处理器关闭时不触发取消事件。
        _isSystemClose = _window is not null;

        // Detaching here means a countdown or submit event raised after Close no longer reaches
        // this handler.
        if (_viewModel is not null)
        {
            _viewModel.StopCountdown();
            _viewModel.VerifyCodeSubmitted -= OnVerifyCodeSubmitted;
            _viewModel.CountdownFinished -= OnCountdownFinished;
        }

        _window?.Close();
        _window = null;
        _viewModel = null;
    }

    public void ApplyVerificationResult(MiracastVerifyResultChange change)
    {
        RunOnUi(() =>
        {
            // Results for another device are ignored, and so are results that arrive after the
            // popup is gone (_viewModel is null).
            if (_viewModel?.Device?.Id != change.DeviceId)
            {
                return;
            }

            switch (change.Result)
            {
                // Success and timeout both close the popup without a cancel event. Any other
                // handled result keeps the popup open, clears loading and shows the error so the
                // user can enter the code again.
                case MiracastVerifyResult.Succeeded:
                    Close();
                    break;
                case MiracastVerifyResult.Unknown:
                case MiracastVerifyResult.WrongCode:
                case MiracastVerifyResult.HostUnknown:
                    _viewModel.SetLoading(false);
                    _viewModel.SetVerificationError(true);
                    break;
                case MiracastVerifyResult.TimedOut:
                    Close();
                    break;
            }
        });
    }

    public void SetVerificationError(string deviceId)
    {
        RunOnUi(() =>
        {
            if (_viewModel?.Device?.Id != deviceId)
            {
                return;
            }

            _viewModel.SetLoading(false);
            _viewModel.SetVerificationError(true);
        });
    }

    /// <summary>
    /// The action is dropped when there is no application or the dispatcher is shutting down. On
    /// the UI thread it runs at once. Otherwise it is queued, and the caller returns before it
    /// runs.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null
            || dispatcher.HasShutdownStarted
            || dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    private void OnVerifyCodeSubmitted(string code)
    {
        if (_viewModel?.Device is not null)
        {
            VerifyCodeSubmitted?.Invoke(_viewModel.Device.Id, code);
        }
    }

    private void OnCountdownFinished()
    {
        // The id is read before Close, because Close clears _viewModel.
        string? deviceId = _viewModel?.Device?.Id;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        // Closing first marks the close as made by the handler, so a timeout raises only
        // VerifyCodeTimedOut and not VerifyCodeCancelled.
        Close();
        VerifyCodeTimedOut?.Invoke(deviceId);
    }
}
