/*
 * Drives the earphone notification popup: a connection state is turned into one combination of
 * visibility flags, and button commands call the SmartShare service to change that state. The
 * state comes from the device when Initialize runs, and later from the service's state-change and
 * popup events. Those events are filtered by the popup's local id and applied on the UI
 * dispatcher. Connect and retry wait for a later state event to show the outcome, while disconnect
 * and unpair act as soon as the service call returns. Cleanup must be called to detach the three
 * service subscriptions made in the constructor.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Models;
using RenroRix.Logging;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

/// <summary>
/// 耳机通知框ViewModel，管理耳机连接状态和动态按钮显示
/// </summary>
public partial class EarphoneNotificationViewModel : ObservableObject
{
    private static readonly AppLogger _log = AppLog.For<EarphoneNotificationViewModel>();
    private readonly SmartShareService _smartShareService;
    /// <summary>
    /// Id this popup answers to; while it is null, events for every id are accepted, and the first
    /// popup-received event then fixes it to that event's id.
    /// </summary>
    private uint? _popupLocalId;

    /// <summary>
    /// 导航到设备详情的事件
    /// </summary>
    public event Action<DeviceModel>? NavigateToDeviceDetail;

    /// <summary>
    /// 关闭通知框的事件
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// 关联的设备模型
    /// </summary>
    public DeviceModel? Device { get; private set; }

    /// <summary>
    /// 耳机图标
    /// </summary>
    public System.Windows.Media.ImageSource? EarphoneIcon =>
        ControlCenter.Converters.SvgIconConverter.LoadFromPath(
            ControlCenter.Converters.SvgIconConverter.GetIconPath("earphone.svg", "Dark"));

    // ========== 显示状态属性 ==========

    [ObservableProperty]
    private string _deviceName = string.Empty;

    /// <summary>
    /// Set only by the popup-received event, so until one arrives the Origin state never shows the
    /// unpair button.
    /// </summary>
    [ObservableProperty]
    private bool _isSameAccountDevice;

    // 取消配对按钮（同账号origin状态或断连状态时显示）
    [ObservableProperty]
    private bool _showUnpairButton;

    // 状态文案：已连接、已断开、连接失败
    [ObservableProperty]
    private bool _showConnected;

    [ObservableProperty]
    private bool _showDisconnected;

    [ObservableProperty]
    private bool _showConnectFailed;

    // 状态文案：连接中、远程连接中
    [ObservableProperty]
    private bool _showConnecting;

    [ObservableProperty]
    private bool _showCloudConnecting;

    // 长按充电仓按钮连接（requestConnect状态时显示）
    [ObservableProperty]
    private bool _showHoldChargingBox;

    // 连接按钮（origin/断开状态时显示）
    [ObservableProperty]
    private bool _showConnectButton;

    // 重试按钮（连接失败时显示）
    [ObservableProperty]
    private bool _showRetryButton;

    // 耳机设置按钮（已连接状态时显示）
    [ObservableProperty]
    private bool _showSettingButton;

    // 断开按钮（已连接状态时显示）
    [ObservableProperty]
    private bool _showDisconnectButton;

    /// <summary>
    /// The service holds references to these handlers, so this instance keeps receiving events
    /// until Cleanup runs.
    /// </summary>
    public EarphoneNotificationViewModel(SmartShareService smartShareService)
    {
        _smartShareService = smartShareService;

        // 订阅耳机连接状态变化事件
        _smartShareService.EarphoneConnectStateChanged += OnEarphoneConnectStateChanged;
        _smartShareService.EarphonePopupClose += OnEarphonePopupClose;
        _smartShareService.EarphonePopupReceived += OnEarphonePopupReceived;
    }

    /// <summary>
    /// 初始化通知框显示
    /// </summary>
    /// <param name="device">目标设备</param>
    public void Initialize(DeviceModel device)
    {
        Device = device;
        DeviceName = device.Name;
        // A LocalId of zero or below leaves the filter unset instead of matching id 0.
        if (device.LocalId > 0)
        {
            _popupLocalId = (uint)device.LocalId;
        }

        // 根据设备连接状态设置初始显示
        var state = device.ConnectState switch
        {
            DeviceConnectState.Connected => EarphoneConnectState.Connected,
            DeviceConnectState.RequestConnect => EarphoneConnectState.RequestConnect,
            DeviceConnectState.Error => EarphoneConnectState.Failed,
            _ => EarphoneConnectState.Disconnected
        };

        UpdateConnectState(state);
    }

    /// <summary>
    /// 更新连接状态，切换按钮显示
    /// </summary>
    /// <param name="state">连接状态</param>
    public void UpdateConnectState(EarphoneConnectState state)
    {
        // 重置所有按钮
        ShowUnpairButton = false;
        // Every flag is cleared first so nothing from the previous state stays visible; each case
        // below then turns on only the flags its state needs.
        ShowConnected = false;
        ShowDisconnected = false;
        ShowConnectFailed = false;
        ShowConnecting = false;
        ShowCloudConnecting = false;
        ShowHoldChargingBox = false;
        ShowConnectButton = false;
        ShowRetryButton = false;
        ShowSettingButton = false;
        ShowDisconnectButton = false;

        switch (state)
        {
            case EarphoneConnectState.Origin:
                // 未连接状态（origin枚举）
                ShowConnectButton = true;
                // Origin offers unpair only for same-account devices, but Disconnected below
                // always offers it.
                if (IsSameAccountDevice)
                {
                    // 同账号设备显示取消配对按钮
                    ShowUnpairButton = true;
                }
                break;

            case EarphoneConnectState.Disconnected:
                // 已断开状态 - 显示取消配对按钮
                ShowDisconnected = true;
                ShowConnectButton = true;
                ShowUnpairButton = true;
                break;

            case EarphoneConnectState.RequestConnect:
                // 长按充电仓按钮连接
                ShowHoldChargingBox = true;
                break;

            case EarphoneConnectState.Connecting:
                // 连接中
                ShowConnecting = true;
                break;

            case EarphoneConnectState.CloudConnecting:
                // 远程连接中
                ShowCloudConnecting = true;
                break;

            case EarphoneConnectState.Connected:
                // 已连接状态 - 隐藏取消配对按钮
                ShowConnected = true;
                ShowSettingButton = true;
                ShowDisconnectButton = true;
                break;

            case EarphoneConnectState.Failed:
                // 连接失败
                ShowConnectFailed = true;
                ShowRetryButton = true;
                break;
        }

        _log.Info($"Earphone state changed: {state}, Device: {DeviceName}");
    }

    /// <summary>
    /// 连接耳机命令
    /// </summary>
    [RelayCommand]
    private async Task ConnectAsync()
    {
        // Before Initialize there is no device, so every command does nothing.
        if (Device == null) return;

        _log.Info($"Connect earphone: {DeviceName}, LocalId={Device.LocalId}");

        // 进入连接中状态
        UpdateConnectState(EarphoneConnectState.Connecting);

        try
        {
            // The blocking service call runs on the thread pool to keep the UI responsive; its
            // return value is not checked, so only a thrown exception leads to the Failed state
            // here.
            await Task.Run(() =>
            {
                return _smartShareService.ConnectEarphone(Device.LocalId);
            });
            // 连接结果通过事件回调更新UI
        }
        catch (Exception ex)
        {
            _log.Error($"Connect earphone failed: {ex.Message}");
            // A failure that shows up only as a later state event is handled by
            // OnEarphoneConnectStateChanged instead.
            UpdateConnectState(EarphoneConnectState.Failed);
        }
    }

    /// <summary>
    /// 重试连接命令（失败时重新连接）
    /// </summary>
    [RelayCommand]
    private async Task RetryAsync()
    {
        if (Device == null) return;

        _log.Info($"Retry connect earphone: {DeviceName}, LocalId={Device.LocalId}");

        // 重置为连接中状态
        UpdateConnectState(EarphoneConnectState.Connecting);

        try
        {
            await Task.Run(() =>
            {
                return _smartShareService.RetryEarphone(Device.LocalId);
            });
            // 重试结果通过事件回调更新UI
        }
        catch (Exception ex)
        {
            _log.Error($"Retry earphone failed: {ex.Message}");
            UpdateConnectState(EarphoneConnectState.Failed);
        }
    }

    /// <summary>
    /// 断开连接命令
    /// </summary>
    [RelayCommand]
    private async Task DisconnectAsync()
    {
        if (Device == null) return;

        _log.Info($"Disconnect earphone: {DeviceName}, LocalId={Device.LocalId}");

        try
        {
            // Unlike connect, the disconnected state is set here as soon as the call returns,
            // without waiting for a state event.
            await Task.Run(() =>
            {
                return _smartShareService.DisconnectEarphone(Device.LocalId);
            });

            // 断开后切换到已断开状态
            UpdateConnectState(EarphoneConnectState.Disconnected);
        }
        catch (Exception ex)
        {
            // On an exception the flags are left as they were, so the connected buttons stay
            // visible.
            _log.Error($"Disconnect earphone failed: {ex.Message}");
            // 断开失败时保持当前状态
        }
    }

    /// <summary>
    /// 耳机设置命令 - 跳转到耳机设备详情页面
    /// </summary>
    [RelayCommand]
    private void Setting()
    {
        if (Device == null) return;

        _log.Info($"Navigate to earphone detail: {DeviceName}");

        // 触发导航事件
        NavigateToDeviceDetail?.Invoke(Device);

        // 关闭通知框
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// 取消配对命令
    /// </summary>
    [RelayCommand]
    private async Task UnpairAsync()
    {
        if (Device == null) return;

        _log.Info($"Unpair earphone: {DeviceName}, LocalId={Device.LocalId}");

        try
        {
            await Task.Run(() =>
            {
                // The popup closes only when this call completes without an exception; on failure
                // it stays open unchanged.
                return _smartShareService.UnpairEarphone(Device.LocalId);
            });

            // 取消配对成功后关闭通知框
            CloseRequested?.Invoke();
        }
        catch (Exception ex)
        {
            _log.Error($"Unpair earphone failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 耳机连接状态变化回调
    /// </summary>
    private void OnEarphoneConnectStateChanged(int localId, int state, int errorCode)
    {
        // 只处理当前设备的事件
        if (!IsCurrentPopup(localId)) return;

        // Codes 0, 5 and any unknown value all show as Disconnected. For example, state 4 with
        // errorCode 7 shows Failed with the retry button and logs a warning.
        var earphoneState = state switch
        {
            0 => EarphoneConnectState.Disconnected,
            1 => EarphoneConnectState.RequestConnect,
            2 => EarphoneConnectState.Connecting,
            3 => EarphoneConnectState.Connected,
            4 => EarphoneConnectState.Failed,
            5 => EarphoneConnectState.Disconnected,
            _ => EarphoneConnectState.Disconnected
        };

        // The event can arrive off the UI thread, so the update is queued on the dispatcher. The
        // id is checked again inside because a popup-received event may change the filter before
        // the queued work runs. With no current Application, the update is dropped.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!IsCurrentPopup(localId)) return;
            UpdateConnectState(earphoneState);
            if (errorCode != 0)
            {
                _log.Warn($"Earphone connect error: localId={localId}, errorCode={errorCode}");
            }
        });
    }

    private void OnEarphonePopupClose(uint id)
    {
        if (!IsCurrentPopup(id)) return;

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!IsCurrentPopup(id)) return;
            CloseRequested?.Invoke();
        });
    }

    /// <summary>
    /// Handles a new popup payload: it fixes the filter id and refreshes the name, the same-account
    /// flag and the state in one dispatcher call.
    /// </summary>
    private void OnEarphonePopupReceived(uint id, string name, string connectState, bool sameAccountDevice, string picPath)
    {
        if (!IsCurrentPopup(id)) return;

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!IsCurrentPopup(id)) return;
            _popupLocalId = id;
            _log.Info($"Popup received: id={id}, name={AppLog.MaskMessage(name)}, connectState={connectState}, sameAccount={sameAccountDevice}");
            DeviceName = name;
            // This is set before UpdateConnectState because the state switch reads it.
            IsSameAccountDevice = sameAccountDevice;
            if (Device != null)
            {
                // LocalId is an int, so an id such as 3,000,000,000 cannot be stored. The old
                // LocalId is kept and a warning logged, while _popupLocalId above still takes the
                // full id.
                if (id <= int.MaxValue)
                {
                    Device.LocalId = (int)id;
                }
                else
                {
                    _log.Warn($"Popup localId exceeds Int32 range: id={id}");
                }

                Device.Name = name;
            }

            // The match ignores case, so "Connected" and "CONNECTED" both map to Connected. Any
            // unrecognised text, including "disconnected", falls through to Disconnected.
            var state = connectState.ToLowerInvariant() switch
            {
                "connected" => EarphoneConnectState.Connected,
                "connecting" => EarphoneConnectState.Connecting,
                "cloudconnecting" => EarphoneConnectState.CloudConnecting,
                "requestconnect" => EarphoneConnectState.RequestConnect,
                "failed" => EarphoneConnectState.Failed,
                _ => EarphoneConnectState.Disconnected
            };
            UpdateConnectState(state);
        });
    }

    /// <summary>
    /// Returns true when no id has been fixed yet or the id matches exactly.
    /// </summary>
    private bool IsCurrentPopup(uint id)
    {
        return !_popupLocalId.HasValue || _popupLocalId.Value == id;
    }

    private bool IsCurrentPopup(int localId)
    {
        // A localId of zero or below counts as matching every popup, so such state events reach
        // any open notification.
        return localId <= 0 || !_popupLocalId.HasValue || localId == (int)_popupLocalId.Value;
    }

    /// <summary>
    /// 清理订阅
    /// </summary>
    public void Cleanup()
    {
        // These are the three subscriptions made in the constructor; after this, service events no
        // longer update the flags or raise CloseRequested.
        _smartShareService.EarphoneConnectStateChanged -= OnEarphoneConnectStateChanged;
        _smartShareService.EarphonePopupClose -= OnEarphonePopupClose;
        _smartShareService.EarphonePopupReceived -= OnEarphonePopupReceived;
    }
}
