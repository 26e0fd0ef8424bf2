/*
 * Keeps one "find device" toggle item in step with a shared ring service for a single device. A
 * user toggle sends a start or stop request, and the UI changes right away. Status events from the
 * service then set one of four visual states. A 15-second timer puts the toggle back if no
 * confirming status arrives. Service events are moved to the UI thread through RunOnUi.
 * SetRingVisual is the only code here that writes IsChecked, and Dispose must be called to unhook
 * the service events.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Localization;
using RenroRix.ControlCenter.Models;
using RenroRix.Services.SmartShare;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.ViewModels;

internal sealed class DeviceRingController : IDisposable
{
    private static readonly AppLogger _log = AppLog.For<DeviceRingController>();

    private readonly DeviceModel _device;
    /// <summary>
    /// Gets whether ringing activity is active, plus the icon to show, which is null when inactive.
    /// </summary>
    private readonly Action<bool, ImageSource?> _activityChanged;
    private readonly Action _requestStarted;
    private readonly Action _requestFailed;
    /// <summary>
    /// Kept in a field so Dispose removes the same delegate instance it added.
    /// </summary>
    private readonly PropertyChangedEventHandler _itemPropertyChangedHandler;
    /// <summary>
    /// True only while SetRingVisual writes IsChecked, so the handler ignores that write instead of
    /// sending another request.
    /// </summary>
    private bool _suppressRingWrite;
    /// <summary>
    /// Target for a timeout to restore: false after a start request (back to off), true after a
    /// stop request (back to ringing).
    /// </summary>
    private bool _ringPreviousChecked;
    /// <summary>
    /// The timer now pending; the timeout callback checks it by reference to find timers that have
    /// been replaced.
    /// </summary>
    private CancellationTokenSource? _ringTimeout;
    private RingVisualState _ringVisualState = RingVisualState.Idle;

    public DeviceRingController(
        DeviceModel device,
        Action<bool, ImageSource?> activityChanged,
        Action requestStarted,
        Action requestFailed)
    {
        _device = device;
        _activityChanged = activityChanged;
        _requestStarted = requestStarted;
        _requestFailed = requestFailed;
        Item = new FuncItemModel
        {
            Name = DeviceDetailText.RingFind,
            Icon = LoadRingIcon(ThemeManager.Instance.IsDark, RingVisualState.Idle),
            IsEnabled = true,
            IsVisible = device.Features.HasFlag(DeviceFeatureType.RingDevice)
        };
        _itemPropertyChangedHandler = OnItemPropertyChanged;
        Item.PropertyChanged += _itemPropertyChangedHandler;

        SmartShareService.Instance.DeviceSupportRingChanged += OnDeviceSupportRingChanged;
        SmartShareService.Instance.DeviceRingStatusChanged += OnDeviceRingStatusChanged;
        SmartShareService.Instance.DeviceRingErrorOccurred += OnDeviceRingErrorOccurred;
        SmartShareService.Instance.DeviceFeatureChanged += OnDeviceFeatureChanged;

        // A ring already in progress appears at once; Idle is skipped because it matches the item
        // just built.
        var initialRingState = SmartShareService.Instance.GetDeviceRingState(_device.Id);
        if (initialRingState != DeviceRingRuntimeState.Idle)
            ApplyRingState(initialRingState);
    }

    public FuncItemModel Item { get; }

    public void RefreshTheme(bool isDark)
    {
        Item.Icon = LoadRingIcon(isDark, _ringVisualState);
    }

    internal void SimulateRingStateForTest(DeviceRingRuntimeState status)
    {
        OnDeviceRingStatusChanged(_device.Id, status);
    }

    /// <summary>
    /// Any user change of IsChecked lands here. Before awaiting the service, the UI is set first
    /// and the timer started, so the item shows progress right away.
    /// </summary>
    private async void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(FuncItemModel.IsChecked) || _suppressRingWrite)
            return;

        var desired = Item.IsChecked;
        _requestStarted();
        if (desired)
        {
            _ringPreviousChecked = false;
            SetRingVisual(isChecked: true, isLoading: true);
            SetRingActivity(active: true);
            StartRingTimeout();
        }
        else
        {
            // Unchecking snaps the item back to checked, non-loading (Active) until the service
            // reports Idle; a timeout keeps it ringing.
            _ringPreviousChecked = true;
            SetRingVisual(isChecked: true, isLoading: false);
            StartRingTimeout();
        }

        try
        {
            _log.Info(
                $"Ring toggle requested for device {AppLog.MaskDeviceId(_device.Id)}, desired={desired}");
            var result = desired
                ? await SmartShareService.Instance.StartRingingDeviceAsync(_device.Id)
                : await SmartShareService.Instance.StopRingingDeviceAsync(_device.Id);
            // A false result and a thrown exception both go through HandleRingRequestFailure,
            // which resets to idle and calls _requestFailed.
            if (!result)
            {
                _log.Warn((desired ? "StartRingingDeviceAsync" : "StopRingingDeviceAsync") + " returned false");
                HandleRingRequestFailure();
            }
        }
        catch (Exception ex)
        {
            _log.Warn("RingingDevice toggle failed: " + AppLog.MaskMessage(ex.Message));
            HandleRingRequestFailure();
        }
    }

    private void OnDeviceFeatureChanged(string deviceId, DeviceFeatureType feature, bool available)
    {
        // HasFlag matches any change whose flags include RingDevice, not only an exact RingDevice
        // value.
        if (deviceId != _device.Id || !feature.HasFlag(DeviceFeatureType.RingDevice))
            return;
        RunOnUi(() =>
        {
            Item.IsVisible = available;
            // Losing the feature clears a ring in progress but, unlike a failure, does not call
            // _requestFailed.
            if (!available)
            {
                CancelRingTimeout();
                SetRingVisual(isChecked: false, isLoading: false);
                SetRingActivity(active: false);
            }
        });
    }

    private void OnDeviceSupportRingChanged(string deviceId, bool deviceSupportRing, bool pcSupportRing)
    {
        if (deviceId != _device.Id)
            return;
        RunOnUi(() =>
        {
            Item.IsVisible = deviceSupportRing;
            // Visibility depends only on the device; enabling also needs PC support.
            Item.IsEnabled = deviceSupportRing && pcSupportRing;
        });
    }

    private void OnDeviceRingStatusChanged(string deviceId, DeviceRingRuntimeState status)
    {
        if (deviceId != _device.Id)
            return;
        // Service events may arrive off the UI thread, so the item is only touched inside RunOnUi.
        RunOnUi(() => ApplyRingState(status));
    }

    /// <summary>
    /// SendingRing and SendingStop restart the timer with their revert targets. Ringing cancels it
    /// as confirmation, and Idle cancels it and clears everything. _ringPreviousChecked is left
    /// unchanged by Ringing.
    /// </summary>
    private void ApplyRingState(DeviceRingRuntimeState status)
    {
        switch (status)
        {
            case DeviceRingRuntimeState.Idle:
                CancelRingTimeout();
                SetRingVisual(isChecked: false, isLoading: false);
                SetRingActivity(active: false);
                _ringPreviousChecked = false;
                break;
            case DeviceRingRuntimeState.SendingRing:
                _ringPreviousChecked = false;
                StartRingTimeout();
                SetRingVisual(isChecked: true, isLoading: true);
                SetRingActivity(active: true);
                break;
            case DeviceRingRuntimeState.Ringing:
                CancelRingTimeout();
                SetRingVisual(isChecked: true, isLoading: false);
                SetRingActivity(active: true);
                break;
            case DeviceRingRuntimeState.SendingStop:
                _ringPreviousChecked = true;
                StartRingTimeout();
                SetRingVisual(isChecked: true, isLoading: false);
                break;
            default:
                _log.Warn(
                    $"Unknown ring status for device {AppLog.MaskDeviceId(_device.Id)}: status={status}");
                break;
        }
    }

    private void OnDeviceRingErrorOccurred(string deviceId, int method, int error)
    {
        if (deviceId != _device.Id)
            return;
        // The method and error codes are not used; any error for this device counts as a failed
        // request.
        RunOnUi(HandleRingRequestFailure);
    }

    private void HandleRingRequestFailure()
    {
        CancelRingTimeout();
        SetRingVisual(isChecked: false, isLoading: false);
        SetRingActivity(active: false);
        _ringPreviousChecked = false;
        _requestFailed();
    }

    private void SetRingVisual(bool isChecked, bool isLoading)
    {
        // Mapping of (isChecked, isLoading): (true, true) gives Starting, (false, true) gives
        // Stopping, (true, false) gives Active, and (false, false) gives Idle.
        _ringVisualState = isLoading
            ? (isChecked ? RingVisualState.Starting : RingVisualState.Stopping)
            : isChecked
                ? RingVisualState.Active
                : RingVisualState.Idle;
        Item.Name = isChecked ? DeviceDetailText.RingStop : DeviceDetailText.RingFind;
        Item.Icon = LoadRingIcon(ThemeManager.Instance.IsDark, _ringVisualState);
        _suppressRingWrite = true;
        Item.IsChecked = isChecked;
        Item.IsLoading = isLoading;
        _suppressRingWrite = false;
    }

    private void SetRingActivity(bool active)
    {
        // Passes the icon SetRingVisual last loaded, so callers set the visual before the
        // activity.
        _activityChanged(active, active ? Item.Icon : null);
    }

    private void StartRingTimeout()
    {
        // Only one timer is live at a time; starting a new one cancels the old one.
        CancelRingTimeout();
        var timeout = new CancellationTokenSource();
        _ringTimeout = timeout;
        // The task is not awaited; cancellation is caught inside, so the discarded task does not
        // fault.
        _ = MonitorRingTimeoutAsync(timeout);
    }

    private async Task MonitorRingTimeoutAsync(CancellationTokenSource timeout)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(15), timeout.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The ReferenceEquals check drops a timer that was cancelled or replaced after its delay
        // ended but before this UI callback ran.
        RunOnUi(() =>
        {
            if (!ReferenceEquals(_ringTimeout, timeout))
                return;
            _ringTimeout = null;
            timeout.Dispose();
            // Puts back the state from before the request and reports the request as failed.
            SetRingVisual(_ringPreviousChecked, isLoading: false);
            SetRingActivity(_ringPreviousChecked);
            _requestFailed();
        });
    }

    private void CancelRingTimeout()
    {
        // Interlocked.Exchange takes and clears the field in one step, so one source is never
        // cancelled or disposed twice.
        var timeout = Interlocked.Exchange(ref _ringTimeout, null);
        if (timeout is null)
            return;
        timeout.Cancel();
        timeout.Dispose();
    }

    private static ImageSource? LoadRingIcon(bool isDark, RingVisualState state)
    {
        // Starting and Stopping share one loading icon; Idle falls to the default icon.
        var iconName = state switch
        {
            RingVisualState.Starting or RingVisualState.Stopping => "Ring_Loading.svg",
            RingVisualState.Active => "RingSearch_Checked.svg",
            _ => "RingSearch.svg"
        };
        return SvgIconConverter.LoadFromPath(
            SvgIconConverter.GetIconPath(iconName, isDark ? "Dark" : "Light"));
    }

    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Once the dispatcher starts shutting down, or with no application, the action is dropped
        // without notice.
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return;
        // Runs inline on the UI thread; from other threads it is queued and not awaited.
        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        // Cancels the timer first so no timeout callback fires later. Unsubscribing stops the
        // service singleton from holding this controller and calling it after disposal.
        CancelRingTimeout();
        Item.PropertyChanged -= _itemPropertyChangedHandler;
        SmartShareService.Instance.DeviceSupportRingChanged -= OnDeviceSupportRingChanged;
        SmartShareService.Instance.DeviceRingStatusChanged -= OnDeviceRingStatusChanged;
        SmartShareService.Instance.DeviceRingErrorOccurred -= OnDeviceRingErrorOccurred;
        SmartShareService.Instance.DeviceFeatureChanged -= OnDeviceFeatureChanged;
    }
}
