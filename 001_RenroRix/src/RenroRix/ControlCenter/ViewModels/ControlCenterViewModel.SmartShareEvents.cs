/*
 * Handles SmartShare, desktop-share, NetCollab, PadShare and Miracast runtime events for the
 * control center and turns them into changes to the panel device list, device models, synergy
 * states and function buttons. Most handlers re-post themselves to the WPF dispatcher when called
 * off the UI thread; when no Application exists they run on the calling thread. The handlers share
 * the _closingFunctionTypes set, a remembered device per function type and
 * _cancelledNetCollabDevices, and read them together to tell a user-requested close from a
 * connection failure. Pinned-account changes set an expected account that CanApplyPinnedSnapshot
 * then checks incoming snapshots against.
 */
using System;
using System.Linq;
using System.Threading;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;
using CommunityApp = System.Windows.Application;
using CommunityObservableObject = CommunityToolkit.Mvvm.ComponentModel.ObservableObject;



namespace RenroRix.ControlCenter.ViewModels;

public partial class ControlCenterViewModel : CommunityObservableObject, IDisposable
    {
        /// <summary>
        /// Gates pinned-state writes by _hasExpectedPinnedAccountId and AccountId
        /// equality. Logs the received-vs-expected pair when a snapshot is dropped.
        /// </summary>
        private bool CanApplyPinnedSnapshot(PinnedDevicesSnapshot snapshot)
        {
            // A snapshot passes when no account switch is pending, or when its account ID matches
            // the expected one exactly (ordinal). Two nulls also count as equal: after a switch to
            // a blank account, expected is null and a snapshot with a null CurrentAccountId is
            // accepted, while one for account "b" is dropped.
            if (!_hasExpectedPinnedAccountId || string.Equals(snapshot.CurrentAccountId, _expectedPinnedAccountId, StringComparison.Ordinal))
            {
                return true;
            }

            // The generation is read with Interlocked because OnSmartSharePinnedAccountChanged
            // increments it on whatever thread raised the event.
            _log.Warn(
                $"Ignored SmartShare pinned snapshot for stale account: " +
                $"expectedAccount={(_expectedPinnedAccountId == null ? "none" : AppLog.MaskDeviceId(_expectedPinnedAccountId))}, " +
                $"receivedAccount={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                $"generation={Interlocked.Read(ref _pinnedSnapshotGeneration)}");
            return false;
        }

        /// <summary>
        /// Entry point for pinned-account changes; the real work is done by
        /// ApplyPinnedAccountChange on the UI thread.
        /// </summary>
        private void OnSmartSharePinnedAccountChanged(string? accountId)
        {
            // Marshal the handler to the UI thread; the pinned-state fields are UI-thread-owned.
            var dispatcher = CommunityApp.Current?.Dispatcher;
            // The generation is taken before the dispatcher check, so a change that is dropped
            // still uses up a number; it only appears in the logs.
            var generation = Interlocked.Increment(ref _pinnedSnapshotGeneration);
            // Unlike the other handlers here, this one does not fall back to running inline when
            // there is no dispatcher; the change is discarded.
            if (dispatcher is null)
            {
                _log.Warn(
                    $"SmartShare pinned account change ignored: UI dispatcher unavailable, " +
                    $"account={(string.IsNullOrWhiteSpace(accountId) ? "none" : AppLog.MaskDeviceId(accountId))}, " +
                    $"generation={generation}");
                return;
            }
            if (!dispatcher.CheckAccess())
            {
                // BeginInvoke queues the work without waiting, and the generation captured at
                // event time travels with it.
                dispatcher.BeginInvoke(() => ApplyPinnedAccountChange(accountId, generation));
                return;
            }
            ApplyPinnedAccountChange(accountId, generation);
        }

        /// <summary>
        /// Switches the view model into a waiting-for-snapshot state for the new account and clears
        /// pinned IDs, so the panel never shows the previous account's pins.
        /// </summary>
        private void ApplyPinnedAccountChange(string? accountId, long generation)
        {
            _log.Info(
                $"SmartShare pinned account changed: " +
                $"account={(string.IsNullOrWhiteSpace(accountId) ? "none" : AppLog.MaskDeviceId(accountId))}, " +
                $"generation={generation}");

            // Pinned state is not reset while DeviceService is in mock mode.
            if (DeviceService.Instance.IsMockMode)
            {
                // This return comes before the expected-account fields are set, so in mock mode
                // the snapshot gate stays exactly as it was.
                _log.Debug("SmartShare pinned account change ignored in mock mode");
                return;
            }

            // Track the account a pinned-state snapshot is now expected for and drop the
            // previous account's pinned IDs until that snapshot arrives.
            _hasExpectedPinnedAccountId = true;
            // A blank or whitespace account is stored as null, so only a snapshot whose
            // CurrentAccountId is null will match it afterwards.
            _expectedPinnedAccountId = string.IsNullOrWhiteSpace(accountId) ? null : accountId;
            // Cleared before RefreshPanelDevices so that the refresh already runs without the old
            // account's pinned set.
            _currentAccountPinnedDeviceIds = null;
            // DeviceService gets the raw accountId, not the normalized null.
            DeviceService.Instance.BeginPinnedAccountChange(accountId);
            RefreshPanelDevices();
            _log.Info(
                $"SmartShare pinned state cleared while waiting for account snapshot: " +
                $"account={(string.IsNullOrWhiteSpace(accountId) ? "none" : AppLog.MaskDeviceId(accountId))}, " +
                $"generation={generation}");
        }

        /// <summary>
        /// 摄像头小球显示/隐藏事件处理
        /// </summary>
        private void OnCameraBallShowStateChanged(bool open)
        {
            // Re-posts itself to the UI thread because it edits _smartShareDevices and
            // _cameraBallDevice.
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnCameraBallShowStateChanged(open));
                return;
            }

            if (open)
            {
                // Either the camera-ball service or its CameraBall can be null; in both cases
                // nothing is shown.
                var cameraBall = SmartShareService.Instance.CameraBallService?.CameraBall;
                if (cameraBall is null)
                {
                    _log.Warn("CameraBall show event but no CameraBall instance");
                    return;
                }

                // The stored reference is what the hide branch later uses to remove the entry by
                // reference.
                _cameraBallDevice = cameraBall;
                EnsureCameraBallInDeviceList();
                RefreshPanelDevices();
                _log.Info("CameraBall shown in panel");
            }
            else
            {
                // If an earlier show found no instance, nothing was stored, so hiding only
                // refreshes the panel.
                if (_cameraBallDevice is not null)
                {
                    _smartShareDevices.Remove(_cameraBallDevice);
                    _cameraBallDevice = null;
                }
                RefreshPanelDevices();
                _log.Info("CameraBall hidden from panel");
            }
        }

        /// <summary>
        /// 摄像头小球模型加入设备列表（若已存在则先移除）并插入顶部
        /// </summary>
        private void EnsureCameraBallInDeviceList()
        {
            // Removing before inserting keeps exactly one entry at index 0, even when the show
            // event fires twice.
            if (_cameraBallDevice is not null)
            {
                _smartShareDevices.Remove(_cameraBallDevice);
                _smartShareDevices.Insert(0, _cameraBallDevice);
            }
        }

        /// <summary>
        /// Marks the matching panel model as connected or connect-error. A device with no model in
        /// _smartShareDevices is only logged.
        /// </summary>
        private void OnSmartShareDeviceConnectResult(SmartShareDevice device, bool success)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnSmartShareDeviceConnectResult(device, success));
                return;
            }

            // Panel models are keyed by the device's IdHash, not by any other ID on
            // SmartShareDevice.
            var model = _smartShareDevices.FirstOrDefault(d => d.Id == device.IdHash);
            if (model is not null)
            {
                model.ConnectState = success ? DeviceConnectState.Connected : DeviceConnectState.ConnectError;
                model.StatusText = success ? Strings.DeviceCenter_Connected : Strings.DeviceCenter_ConnectError;
            }
            _log.Info($"SmartShare device connect result: {device.Name}, success={success}");
        }

        /// <summary>
        /// Resets the panel model to disconnected with empty status text and clears every synergy
        /// state held for that device.
        /// </summary>
        private void OnSmartShareDeviceDisconnected(string idhash)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnSmartShareDeviceDisconnected(idhash));
                return;
            }

            var model = _smartShareDevices.FirstOrDefault(d => d.Id == idhash);
            if (model is not null)
            {
                model.ConnectState = DeviceConnectState.Disconnected;
                model.StatusText = "";
            }
            // Runs even when no panel model matched, so synergy states for the ID are cleared
            // anyway.
            ClearAllDeviceSynergyStates(idhash);
            _log.Info($"SmartShare device disconnected: {AppLog.MaskDeviceId(idhash)}");
        }
        /// <summary>
        /// Updates the feature flag in DeviceService first, then mirrors it onto the panel model so
        /// the two stay in step.
        /// </summary>
        private void OnSmartShareDeviceFeatureChanged(string deviceId, DeviceFeatureType feature, bool available)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnSmartShareDeviceFeatureChanged(deviceId, feature, available));
                return;
            }

            DeviceService.Instance.UpdateDeviceFeature(deviceId, feature, available);

            // 同步更新 UI 层设备模型的功能位
            var model = _smartShareDevices.FirstOrDefault(d => d.Id == deviceId);
            if (model is not null)
            {
                // The flag bit is set with OR or cleared with AND-NOT. For example, Features A|B
                // with B reported unavailable becomes A. Repeating the same event leaves the value
                // unchanged.
                model.Features = available
                    ? model.Features | feature
                    : model.Features & ~feature;
            }

            _log.Info($"SmartShare device feature changed: {AppLog.MaskDeviceId(deviceId)}, feature={feature}, available={available}");
        }
        /// <summary>
        /// Passes NFC usage visibility to DeviceService; the panel model is not touched here.
        /// </summary>
        private void OnSmartShareDeviceNfcUsageVisibilityChanged(string deviceId, bool show)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnSmartShareDeviceNfcUsageVisibilityChanged(deviceId, show));
                return;
            }

            DeviceService.Instance.UpdateDeviceNfcUsage(deviceId, show);
            _log.Info($"SmartShare device NFC usage changed: {AppLog.MaskDeviceId(deviceId)}, show={show}");
        }

        /// <summary>
        /// Passes model and device names to DeviceService on the UI thread.
        /// </summary>
        private void OnSmartShareDeviceMetadataUpdated(string deviceId, string modelName, string deviceName)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnSmartShareDeviceMetadataUpdated(deviceId, modelName, deviceName));
                return;
            }
            DeviceService.Instance.UpdateDeviceMetadata(deviceId, modelName, deviceName);
        }

        /// <summary>
        /// Passes the phone lock state to DeviceService on the UI thread.
        /// </summary>
        private void OnSmartSharePhoneLockStateChanged(string deviceId, bool locked)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnSmartSharePhoneLockStateChanged(deviceId, locked));
                return;
            }

            DeviceService.Instance.UpdatePhoneLockState(deviceId, locked);
        }

        /// <summary>
        /// Renames the device in DeviceService.Devices, not in the panel's _smartShareDevices list.
        /// Unknown IDs are ignored silently.
        /// </summary>
        private void OnSmartSharePhoneNameUpdated(string deviceId, string phoneName)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnSmartSharePhoneNameUpdated(deviceId, phoneName));
                return;
            }

            var device = DeviceService.Instance.Devices.FirstOrDefault(d => d.Id == deviceId);
            if (device is not null)
            {
                device.Name = phoneName;
                // Both the ID and the new name are masked in the log.
                _log.Info($"SmartShare phone name updated: {AppLog.MaskDeviceId(deviceId)}, " +
                    $"phoneName={AppLog.MaskMessage(phoneName)}");
            }
        }

        // 手机当前前台应用：设备中心的投屏状态显示它的名字（DeviceSynergyVisualService）。
        private void OnSmartShareActiveAppUpdated(string deviceId, string appName, string packageName, string icon, string activity, int taskId)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnSmartShareActiveAppUpdated(deviceId, appName, packageName, icon, activity, taskId));
                return;
            }

            // Copies only the app name and icon onto the device's current synergy stage. An
            // unknown device ID does nothing.
            var device = DeviceService.Instance.Devices.FirstOrDefault(d => d.Id == deviceId);
            if (device is not null)
            {
                device.CurDeviceSynergyStage.OnScreenApp.Name = appName;
                device.CurDeviceSynergyStage.OnScreenApp.Icon = icon;
            }
        }

        /// <summary>
        /// Maps the desktop screen-share lifecycle onto the SmartShareDesktop button and the
        /// device's PhoneScreen synergy state.
        /// </summary>
        private void OnDesktopScreenShareStateChanged(string deviceId, DesktopShareRuntimeState state)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnDesktopScreenShareStateChanged(deviceId, state));
                return;
            }

            switch (state)
            {
                case DesktopShareRuntimeState.Connecting:
                    // A new Connecting or Opened event cancels any pending explicit close and
                    // records this device as the one using the function.
                    _closingFunctionTypes.Remove(FunctionType.SmartShareDesktop);
                    RememberFunctionDevice(FunctionType.SmartShareDesktop, deviceId);
                    SetFunctionButtonOpening(FunctionType.SmartShareDesktop);
                    UpdateDeviceSynergyState(deviceId, DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Opening);
                    break;
                case DesktopShareRuntimeState.Opened:
                    _closingFunctionTypes.Remove(FunctionType.SmartShareDesktop);
                    RememberFunctionDevice(FunctionType.SmartShareDesktop, deviceId);
                    SetFunctionButtonOpened(FunctionType.SmartShareDesktop);
                    UpdateDeviceSynergyState(deviceId, DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Opened);
                    break;
                case DesktopShareRuntimeState.Closed:
                    // ControlCenter 显式关闭时，SDK 回调必须保持关闭态。
                    // 没有用户关闭请求但本地仍处于 Opening 时，这是连接失败或访问失败。
                    var wasExplicitlyClosing = _closingFunctionTypes.Remove(FunctionType.SmartShareDesktop);
                    // Counts as a failure only when there was no user close, the button is still
                    // Opening, and this device is the one remembered. Example: Connecting(X)
                    // followed by Closed(X) with no user action shows the connect-failed tip.
                    var wasFailed = !wasExplicitlyClosing
                        && IsFunctionButtonOpening(FunctionType.SmartShareDesktop)
                        && IsRememberedFunctionDevice(FunctionType.SmartShareDesktop, deviceId);
                    // A Closed event from a different device while the button is Opening for
                    // another device leaves the button alone.
                    var shouldCloseFunctionButton = wasFailed
                        || IsFunctionButtonOpened(FunctionType.SmartShareDesktop)
                        || IsRememberedFunctionDevice(FunctionType.SmartShareDesktop, deviceId);

                    // The device's PhoneScreen state goes back to Normal in every Closed case,
                    // failed or not.
                    UpdateDeviceSynergyState(deviceId, DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Normal);
                    if (shouldCloseFunctionButton)
                    {
                        SetFunctionButtonClosed(FunctionType.SmartShareDesktop);
                    }

                    if (wasFailed)
                    {
                        ShowFunctionButtonErrorTip(FunctionType.SmartShareDesktop, GetStringResource("ControlCenter_ConnectFailed", "连接失败"));
                    }
                    break;
            }

            _log.Info($"Desktop runtime state changed: device={AppLog.MaskDeviceId(deviceId)}, state={state}");
        }
        /// <summary>
        /// Drives the HotSpotShare button and the NetCollab synergy state from the
        /// network-collaboration state machine, taking into account user cancellations and explicit
        /// closes.
        /// </summary>
        private void OnNetCollabStateChanged(NetCollabStateChange change)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnNetCollabStateChanged(change));
                return;
            }

            var deviceId = change.DeviceId;

            switch (change.State)
            {
                // All four pre-connection states are shown the same way, as Opening.
                case NetCollabRuntimeState.AutoConnect:
                case NetCollabRuntimeState.Connecting:
                case NetCollabRuntimeState.ChannelConnected:
                case NetCollabRuntimeState.PasswordReceived:
                    // Once the user has cancelled a pending connection, late progress events for
                    // that device are ignored so the button does not reopen.
                    if (IsCancelledNetCollabDevice(deviceId))
                    {
                        _log.Info($"NetCollab state ignored after pending connection cancellation: " +
                            $"device={AppLog.MaskDeviceId(deviceId)}, state={change.State}");
                        break;
                    }

                    _closingFunctionTypes.Remove(FunctionType.HotSpotShare);
                    RememberFunctionDevice(FunctionType.HotSpotShare, deviceId);
                    SetFunctionButtonOpening(FunctionType.HotSpotShare);
                    UpdateDeviceSynergyState(deviceId, DeviceSynergyState.NetCollab, DeviceSubWorkState.Opening);
                    break;
                case NetCollabRuntimeState.Connected:
                    // A connection that completes anyway clears the cancel mark, and the UI shows
                    // it as opened.
                    RemoveCancelledNetCollabDevice(deviceId);
                    _closingFunctionTypes.Remove(FunctionType.HotSpotShare);
                    RememberFunctionDevice(FunctionType.HotSpotShare, deviceId);
                    SetFunctionButtonOpened(FunctionType.HotSpotShare);
                    UpdateDeviceSynergyState(deviceId, DeviceSynergyState.NetCollab, DeviceSubWorkState.Opened);
                    break;
                case NetCollabRuntimeState.Disconnected:
                    // A Disconnected event with no device ID clears every cancel mark; one with an
                    // ID clears only that device's mark.
                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        _cancelledNetCollabDevices.Clear();
                    }
                    else
                    {
                        RemoveCancelledNetCollabDevice(deviceId);
                    }

                    var wasExplicitlyClosing = _closingFunctionTypes.Remove(FunctionType.HotSpotShare);
                    // Same condition that the desktop-share handler treats as failure, but here it
                    // is treated as a transient SDK drop during connecting. The button stays
                    // Opening and nothing else changes.
                    var isTransientSdkDisconnect = !wasExplicitlyClosing
                        && IsFunctionButtonOpening(FunctionType.HotSpotShare)
                        && IsRememberedFunctionDevice(FunctionType.HotSpotShare, deviceId);
                    if (isTransientSdkDisconnect)
                    {
                        _log.Info($"NetCollab transient disconnect ignored while connecting: {AppLog.MaskDeviceId(deviceId)}");
                        break;
                    }

                    UpdateDeviceSynergyState(deviceId, DeviceSynergyState.NetCollab, DeviceSubWorkState.Normal);
                    // With no device ID, the button is closed unconditionally. Otherwise it is
                    // closed only if it belongs to this device or is currently opened.
                    if (string.IsNullOrWhiteSpace(deviceId)
                        || IsRememberedFunctionDevice(FunctionType.HotSpotShare, deviceId)
                        || IsFunctionButtonOpened(FunctionType.HotSpotShare))
                    {
                        SetFunctionButtonClosed(FunctionType.HotSpotShare);
                    }
                    break;
                // A failure always closes the button and shows the error tip, and it also clears
                // any cancel or closing marks.
                case NetCollabRuntimeState.ConnectFailed:
                    RemoveCancelledNetCollabDevice(deviceId);
                    _closingFunctionTypes.Remove(FunctionType.HotSpotShare);
                    UpdateDeviceSynergyState(deviceId, DeviceSynergyState.NetCollab, DeviceSubWorkState.Normal);
                    SetFunctionButtonClosed(FunctionType.HotSpotShare);
                    ShowFunctionButtonErrorTip(FunctionType.HotSpotShare, GetStringResource("ControlCenter_ConnectFailed", "连接失败"));
                    break;
                case NetCollabRuntimeState.Disconnecting:
                    // A disconnect that follows the user's own cancellation is ignored, so it does
                    // not set the closing flag.
                    if (IsCancelledNetCollabDevice(deviceId))
                    {
                        _log.Info($"NetCollab disconnecting state ignored after pending connection cancellation: " +
                            $"device={AppLog.MaskDeviceId(deviceId)}");
                        break;
                    }

                    // Marking the function as closing makes the next Disconnected count as
                    // explicit rather than transient.
                    _closingFunctionTypes.Add(FunctionType.HotSpotShare);
                    if (!string.IsNullOrWhiteSpace(deviceId))
                    {
                        RememberFunctionDevice(FunctionType.HotSpotShare, deviceId);
                    }
                    break;
                // A failed disconnect restores the opened state and shows the disconnect-failed
                // tip.
                case NetCollabRuntimeState.DisconnectFailed:
                    RemoveCancelledNetCollabDevice(deviceId);
                    _closingFunctionTypes.Remove(FunctionType.HotSpotShare);
                    RememberFunctionDevice(FunctionType.HotSpotShare, deviceId);
                    SetFunctionButtonOpened(FunctionType.HotSpotShare);
                    ShowFunctionButtonErrorTip(FunctionType.HotSpotShare, GetStringResource("ControlCenter_DisconnectFailed", "断开失败"));
                    break;
            }

            _log.Info($"NetCollab runtime state changed: device={AppLog.MaskDeviceId(deviceId)}, " +
                $"state={change.State}, error={change.ErrorCode}");
        }

        /// <summary>
        /// A fresh connection attempt clears the device's cancel mark, so its progress events are
        /// no longer ignored.
        /// </summary>
        private void OnNetCollabConnectStarted(string deviceId)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnNetCollabConnectStarted(deviceId));
                return;
            }

            RemoveCancelledNetCollabDevice(deviceId);
        }

        /// <summary>
        /// Records a user cancellation and closes the HotSpotShare button right away, without
        /// waiting for SDK callbacks.
        /// </summary>
        private void OnNetCollabConnectCancelled(string deviceId)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnNetCollabConnectCancelled(deviceId));
                return;
            }

            // Blank IDs return here, so the cancellation set only ever holds non-blank IDs.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }

            _cancelledNetCollabDevices.Add(deviceId);
            UpdateDeviceSynergyState(deviceId, DeviceSynergyState.NetCollab, DeviceSubWorkState.Normal);
            SetFunctionButtonClosed(FunctionType.HotSpotShare);
            _log.Info($"NetCollab pending connection cancelled by user: device={AppLog.MaskDeviceId(deviceId)}");
        }

        /// <summary>
        /// Bluetooth turning off closes the HotSpotShare button only while it is Opening; an
        /// already-opened button is left as it is.
        /// </summary>
        private void OnBluetoothStateChangedForNetCollab(bool state)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnBluetoothStateChangedForNetCollab(state));
                return;
            }

            if (!state && IsFunctionButtonOpening(FunctionType.HotSpotShare))
            {
                _log.Info("Bluetooth turned off while HotSpotShare opening, forcing button closed");
                SetFunctionButtonClosed(FunctionType.HotSpotShare);
            }
        }

        /// <summary>
        /// Passes the opened flag to UpdateFunctionRuntimeState and to the bool overload of
        /// UpdateDeviceSynergyState.
        /// </summary>
        private void OnPadShareStateChanged(string deviceId, bool opened)
        {
            UpdateFunctionRuntimeState(FunctionType.KeyboardMouseShare, deviceId, opened);
            UpdateDeviceSynergyState(deviceId, DeviceSynergyState.PadShare, opened);
        }

        /// <summary>
        /// Puts the KeyboardMouseShare button and the PadShare synergy state into Opening before
        /// the share reports its outcome.
        /// </summary>
        private void OnPadShareStarting(string deviceId)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnPadShareStarting(deviceId));
                return;
            }
            // A blank device ID leaves all state unchanged and is not logged.
            if (string.IsNullOrWhiteSpace(deviceId)) return;
            _closingFunctionTypes.Remove(FunctionType.KeyboardMouseShare);
            RememberFunctionDevice(FunctionType.KeyboardMouseShare, deviceId);
            SetFunctionButtonOpening(FunctionType.KeyboardMouseShare);
            UpdateDeviceSynergyState(deviceId, DeviceSynergyState.PadShare, DeviceSubWorkState.Opening);
            _log.Info("PadShare runtime state changed: device=" + AppLog.MaskDeviceId(deviceId) + ", state=Opening");
        }
        /// <summary>
        /// Maps Miracast runtime states onto the Miracast button. Events with no device ID are
        /// dropped entirely, including the log line.
        /// </summary>
        private void OnMiracastRuntimeStateChanged(MiracastStateChange change)
        {
            var dispatcher = CommunityApp.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnMiracastRuntimeStateChanged(change));
                return;
            }

            if (string.IsNullOrWhiteSpace(change.DeviceId))
            {
                return;
            }

            var deviceId = change.DeviceId;

            switch (change.State)
            {
                case MiracastRuntimeState.Connecting:
                    _closingFunctionTypes.Remove(FunctionType.Miracast);
                    RememberFunctionDevice(FunctionType.Miracast, deviceId);
                    // Connecting marks the button both busy and Opening. Verifying below only sets
                    // busy and leaves the opening state as it was.
                    SetFunctionButtonBusy(FunctionType.Miracast, true);
                    SetFunctionButtonOpening(FunctionType.Miracast);
                    break;
                case MiracastRuntimeState.Verifying:
                    _closingFunctionTypes.Remove(FunctionType.Miracast);
                    RememberFunctionDevice(FunctionType.Miracast, deviceId);
                    SetFunctionButtonBusy(FunctionType.Miracast, true);
                    break;
                case MiracastRuntimeState.Connected:
                    _closingFunctionTypes.Remove(FunctionType.Miracast);
                    RememberFunctionDevice(FunctionType.Miracast, deviceId);
                    SetFunctionButtonOpened(FunctionType.Miracast);
                    break;
                case MiracastRuntimeState.Disconnecting:
                    // Marks the close as user-driven and remembers the device for the terminal
                    // event that follows.
                    _closingFunctionTypes.Add(FunctionType.Miracast);
                    RememberFunctionDevice(FunctionType.Miracast, deviceId);
                    break;
                case MiracastRuntimeState.Disconnected:
                case MiracastRuntimeState.Failed:
                case MiracastRuntimeState.Rejected:
                case MiracastRuntimeState.Canceled:
                    // ConnectionPreserved means a terminal event arrived while an earlier
                    // connection stays up, so the button is kept opened. Example: Failed during a
                    // non-Stop operation keeps it opened and shows the connect-failed tip.
                    // Canceled, or any Stop operation, stays silent.
                    if (change.ConnectionPreserved)
                    {
                        _closingFunctionTypes.Remove(FunctionType.Miracast);
                        RememberFunctionDevice(FunctionType.Miracast, deviceId);
                        SetFunctionButtonOpened(FunctionType.Miracast);
                        if (change.State != MiracastRuntimeState.Canceled
                            && change.Operation != MiracastOperation.Stop)
                        {
                            ShowFunctionButtonErrorTip(FunctionType.Miracast, GetStringResource("ControlCenter_ConnectFailed", "连接失败"));
                        }
                    }
                    else
                    {
                        // Despite the name, this is also true when the button is opened or this
                        // device is remembered, so any active or tracked session gets closed.
                        var wasOpening = IsFunctionButtonOpening(FunctionType.Miracast)
                            || IsFunctionButtonOpened(FunctionType.Miracast)
                            || IsRememberedFunctionDevice(FunctionType.Miracast, deviceId);
                        // The closing flag is cleared whether or not the button is changed.
                        _closingFunctionTypes.Remove(FunctionType.Miracast);

                        if (wasOpening)
                        {
                            SetFunctionButtonClosed(FunctionType.Miracast);
                        }

                        // Only Failed or Rejected show a tip, and not when the reason is NoDevice;
                        // Disconnected and Canceled close silently.
                        if (change.State is MiracastRuntimeState.Failed or MiracastRuntimeState.Rejected
                            && change.FailureReason != MiracastFailureReason.NoDevice)
                        {
                            ShowFunctionButtonErrorTip(FunctionType.Miracast, GetStringResource("ControlCenter_ConnectFailed", "连接失败"));
                        }
                    }
                    break;
            }

            // Mode and failure reason are logged along with the state for every event that has a
            // device ID.
            _log.Info($"Miracast runtime state changed: device={AppLog.MaskDeviceId(deviceId)}, " +
                $"state={change.State}, mode={change.Mode}, reason={change.FailureReason}");
        }
    }
