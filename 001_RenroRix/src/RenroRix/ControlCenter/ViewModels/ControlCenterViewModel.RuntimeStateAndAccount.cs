/*
 * Keeps the control center's device cards and function buttons in step with runtime events,
 * unhooks everything on Dispose, drives the account login and logout commands, and builds the
 * function icon map and button list. Methods that change state re-post themselves to the WPF
 * dispatcher with BeginInvoke when called off the UI thread. They then update DeviceService and
 * copy the same change onto a matching smart-share device that is not itself in
 * DeviceService.Devices. Login results are guarded by _loginStateVersion: host callbacks bump it,
 * so a slower initial query cannot overwrite newer state.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Logging;
using RenroRix.Services;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;
using RenroRix.Themes;
using RenroRix.WebView;
using RenroRix.ControlCenter.Converters;

namespace RenroRix.ControlCenter.ViewModels
{
    /// <summary>
    /// 控制中心 ViewModel
    /// </summary>
    public partial class ControlCenterViewModel : ObservableObject, IDisposable
    {
        /// <summary>设备中心能力投影投送，按协议地址更新卡片状态</summary>
        private void UpdateMiracastDeviceState(string deviceId, MiracastProjectionMode mode, DeviceSubWorkState subState)
        {
            // When the given mode maps to no synergy state, the device's current stage is turned
            // back into a mode and mapped again. If that also yields None, the card falls back to
            // TVCastClone, so a projection card always shows some projection state.
            var state = MiracastStateResolver.ToSynergyState(mode);
            if (state == DeviceSynergyState.None)
            {
                state = MiracastStateResolver.ToSynergyState(ResolveMiracastMode(MiracastProjectionMode.Unknown, deviceId));
            }
            if (state == DeviceSynergyState.None)
            {
                state = DeviceSynergyState.TVCastClone;
            }
            // All five projection states are cleared before the new one is set, so only one
            // remains. Without this, switching from clone to extend would leave both states on the
            // card.
            ClearMiracastSynergyStates(deviceId);
            UpdateDeviceSynergyState(deviceId, state, subState);
        }

        /// <summary>
        /// A known mode is returned unchanged. For Unknown, the device is looked up by Id and its
        /// current stage state is converted. A missing device gives None before conversion.
        /// </summary>
        private static MiracastProjectionMode ResolveMiracastMode(
            MiracastProjectionMode mode,
            string deviceId)
        {
            if (mode != MiracastProjectionMode.Unknown)
            {
                return mode;
            }

            // FirstOrDefault returns the first device with a matching Id, so if Ids repeat, later
            // devices are ignored.
            var state = DeviceService.Instance.Devices
                .FirstOrDefault(device => device.Id == deviceId)
                ?.CurDeviceSynergyStage.State ?? DeviceSynergyState.None;
            return MiracastStateResolver.ToProjectionMode(state);
        }

        /// <summary>功能面板运行态（自有窗口生命周期）</summary>
        private void UpdateFunctionRuntimeState(FunctionType type, string deviceId, bool opened)
        {
            // With no running Application the update runs inline on the caller's thread. Off the
            // UI thread it is queued asynchronously, so it happens after this call returns.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => UpdateFunctionRuntimeState(type, deviceId, opened)));
                return;
            }
            if (opened)
            {
                // The device is remembered only on open. Closing leaves the remembered device as
                // it was.
                RememberFunctionDevice(type, deviceId);
                SetFunctionButtonOpened(type);
            }
            else
            {
                SetFunctionButtonClosed(type);
            }
            _log.Info($"Function runtime state changed: type={type}, device={AppLog.MaskDeviceId(deviceId)}, opened={opened}");
        }

        /// <summary>设备中心协同态（当前 / 次级）</summary>
        private void UpdateDeviceSynergyState(string deviceId, DeviceSynergyState state, bool opened)
        {
            // A true flag becomes the Opened sub-state and false becomes Normal.
            UpdateDeviceSynergyState(deviceId, state, opened ? DeviceSubWorkState.Opened : DeviceSubWorkState.Normal);
        }

        /// <summary>
        /// Core overload, which the bool overload and the projection path both call.
        /// </summary>
        private void UpdateDeviceSynergyState(string deviceId, DeviceSynergyState state, DeviceSubWorkState subState)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => UpdateDeviceSynergyState(deviceId, state, subState)));
                return;
            }
            // DeviceService holds the shared device list. The smart-share copy below is only
            // touched when it is not one of those devices (compared with ==), so a shared instance
            // is not updated twice.
            DeviceService.Instance.UpdateDeviceSynergyState(deviceId, state, subState);
            var smartDevice = _smartShareDevices.FirstOrDefault(d => d.Id == deviceId);
            if (smartDevice != null && !DeviceService.Instance.Devices.Any(d => d == smartDevice))
            {
                smartDevice.CurDeviceSynergyStage.SetSubWorkState(state, subState);
                smartDevice.RefreshSynergyVisualProperties();
            }
            _log.Info($"Device synergy state changed: device={AppLog.MaskDeviceId(deviceId)}, " +
                      $"state={state}, subState={subState}");
        }

        /// <summary>
        /// Removes only the listed states. An empty params array clears nothing, though the visuals
        /// of an unlisted smart-share device are still refreshed.
        /// </summary>
        private void ClearDeviceSynergyStates(string deviceId, params DeviceSynergyState[] states)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => ClearDeviceSynergyStates(deviceId, states)));
                return;
            }
            DeviceService.Instance.ClearDeviceSynergyStates(deviceId, states);
            var smartDevice = _smartShareDevices.FirstOrDefault(d => d.Id == deviceId);
            if (smartDevice != null && !DeviceService.Instance.Devices.Any(d => d == smartDevice))
            {
                foreach (var state in states)
                {
                    smartDevice.CurDeviceSynergyStage.ClearState(state);
                }
                smartDevice.RefreshSynergyVisualProperties();
            }
        }

        private void ClearAllDeviceSynergyStates(string deviceId)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => ClearAllDeviceSynergyStates(deviceId)));
                return;
            }
            // 显式断连：清全部状态并回到基础按钮，不再按旧投送类型重建。
            DeviceService.Instance.ClearAllDeviceSynergyStates(deviceId);
            var smartDevice = _smartShareDevices.FirstOrDefault(d => d.Id == deviceId);
            if (smartDevice != null && !DeviceService.Instance.Devices.Any(d => d == smartDevice))
            {
                // Unlike ClearDeviceSynergyStates, this resets the main state to None and empties
                // every sub-work state, so the card returns to its base button.
                smartDevice.CurDeviceSynergyStage.State = DeviceSynergyState.None;
                smartDevice.CurDeviceSynergyStage.SubWorkStates.Clear();
                smartDevice.RefreshSynergyVisualProperties();
            }
        }

        private void ClearMiracastSynergyStates(string deviceId)
        {
            // These are the TV and Pad projection states that UpdateMiracastDeviceState replaces
            // as one group.
            ClearDeviceSynergyStates(
                deviceId,
                DeviceSynergyState.TVCastClone,
                DeviceSynergyState.TVCastExtend,
                DeviceSynergyState.TVCastWindow,
                DeviceSynergyState.PadCastClone,
                DeviceSynergyState.PadCastExtend);
        }

        public void Dispose()
        {
            // _disposed is set before any teardown, so a second or re-entrant call returns at
            // once. Other methods here also check it and stop doing work after disposal.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
            DeviceService.Instance.Devices.CollectionChanged -= OnDevicesCollectionChanged;
            DisposePerformanceMode();
            // The handlers are removed from a snapshot of the subscribed devices, and the set is
            // then cleared.
            foreach (var device in _panelDevicePropertySubscriptions.ToList())
            {
                device.PropertyChanged -= OnPanelDevicePropertyChanged;
            }
            _panelDevicePropertySubscriptions.Clear();
            SmartShareService.Instance.DeviceCenterListChanged -= OnSmartShareDeviceCenterListChanged;
            SmartShareService.Instance.ConnectionStateChanged -= OnSmartShareConnectionStateChanged;
            SmartShareService.Instance.PinnedDevicesChanged -= OnSmartSharePinnedDevicesChanged;
            SmartShareService.Instance.PinnedAccountChanged -= OnSmartSharePinnedAccountChanged;
            SmartShareService.Instance.DeviceConnectResult -= OnSmartShareDeviceConnectResult;
            SmartShareService.Instance.DeviceDisconnected -= OnSmartShareDeviceDisconnected;
            SmartShareService.Instance.DeviceFeatureChanged -= OnSmartShareDeviceFeatureChanged;
            SmartShareService.Instance.DeviceNfcUsageVisibilityChanged -= OnSmartShareDeviceNfcUsageVisibilityChanged;
            SmartShareService.Instance.DeviceMetadataUpdated -= OnSmartShareDeviceMetadataUpdated;
            SmartShareService.Instance.PhoneLockStateChanged -= OnSmartSharePhoneLockStateChanged;
            SmartShareService.Instance.PhoneNameUpdated -= OnSmartSharePhoneNameUpdated;
            SmartShareService.Instance.ActiveAppUpdated -= OnSmartShareActiveAppUpdated;
            SmartShareService.Instance.DesktopScreenShareStateChanged -= OnDesktopScreenShareStateChanged;
            SmartShareService.Instance.NetCollabStateChanged -= OnNetCollabStateChanged;
            SmartShareService.Instance.NetCollabConnectStarted -= OnNetCollabConnectStarted;
            SmartShareService.Instance.NetCollabConnectCancelled -= OnNetCollabConnectCancelled;
            SmartShareService.Instance.BluetoothStateChanged -= OnBluetoothStateChangedForNetCollab;
            SmartShareService.Instance.PadShareStarting -= OnPadShareStarting;
            SmartShareService.Instance.PadShareStateChanged -= OnPadShareStateChanged;
            MiracastRuntimeService.Instance.StateChanged -= OnMiracastRuntimeStateChanged;
            SmartShareService.Instance.InterconnectPowerSavingChanged -= OnInterconnectPowerSavingChanged;
            SmartShareService.Instance.CameraBallShowStateChanged -= OnCameraBallShowStateChanged;
            AccountService.Instance.LoginStateChanged -= OnLoginStateChanged;
            _subtitleTranscriptionService.RunningStateChanged -= OnSubtitleTranscriptionRunningStateChanged;
            _subtitleTranscriptionService.Dispose();
            _portraitCenterService.StateChanged -= OnPortraitCenterStateChanged;
            _noiseSuppressionService.MicNoiseStateChanged -= OnMicNoiseStateChanged;
            _noiseSuppressionService.SpeakerNoiseStateChanged -= OnSpeakerNoiseStateChanged;
            _eyeProtectionService.StateChanged -= OnEyeProtectionStateChanged;
            WebViewService.HdrEnabledStatusChanged -= OnHdrEnabledStatusChanged;
            // 关闭窗口时终止任何仍在途的头像异步加载，避免卸载后 MainThread Invoke。
            Interlocked.Increment(ref _avatarLoadVersion);
            // The version is bumped first so a load that is already running sees a mismatch. Its
            // token is then cancelled and disposed, and the field is nulled so it cannot be
            // cancelled twice.
            _avatarLoadCts?.Cancel();
            _avatarLoadCts?.Dispose();
            _avatarLoadCts = null;
            // Each pending error-tip timeout is cancelled and its source disposed before the
            // dictionary is emptied.
            foreach (var cts in _functionErrorTipTimeouts.Values)
            {
                cts.Cancel();
                cts.Dispose();
            }

            _functionErrorTipTimeouts.Clear();
            SingleFunctionModels.CollectionChanged -= OnFunctionCollectionChanged;
            AvailableFunctionModels.CollectionChanged -= OnAvailableFunctionCollectionChanged;
            GC.SuppressFinalize(this);
        }


        private void RefreshAccountIcons(bool isDark)
        {
            // The theme name picks the Dark or Light variant of both the avatar and the edit icon.
            var theme = isDark ? "Dark" : "Light";
            AccountAvatar = LoadSvg("head.svg", theme);
            AccountEditIcon = LoadSvg("Equipment-Edit.svg", theme);
        }


        /// <summary>
        /// 用户点击登录按钮
        /// </summary>
        [RelayCommand]
        private async Task AvatarClickAsync()
        {
            // Ignores clicks while already logged in or while a request is running, so only one
            // login request is active at a time.
            if (IsLoggedIn || IsLoginBusy)
            {
                return;
            }

            // The busy flag is cleared in the finally block whether the request succeeds, returns
            // null, or throws.
            IsLoginBusy = true;
            _log.Info("AvatarClick: requesting login");
            try
            {
                // A non-null result is applied directly. A null result triggers a fresh state
                // query instead.
                var loginInfo = await AccountService.Instance.RequestLoginAsync();
                if (loginInfo is not null)
                {
                    await ApplyLoginStateAsync(loginInfo, "login-result");
                }
                else
                {
                    // 未返回结果时兜底拉取一次最新状态
                    await RefreshLoginStateAsync();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. The UI keeps its previous login state.
                _log.Error("AvatarClick: RequestLoginAsync failed", ex);
            }
            finally
            {
                IsLoginBusy = false;
            }
        }

        /// <summary>
        /// 点击管理账号按钮
        /// </summary>
        [RelayCommand]
        private void ManageAccount()
        {
            try
            {
                // The fixed account-management address is handed to the shell.
                var url = "https://account.example/";
                // UseShellExecute must be true for a URL, so that the system's default handler
                // opens it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                _log.Info($"ManageAccount: opened account management url={url}");
            }
            catch (Exception ex)
            {
                _log.Error("ManageAccount: failed to open account management website", ex);
            }
        }

        /// <summary>
        /// 点击退出登录按钮
        /// </summary>
        [RelayCommand]
        private async Task LogoutAsync()
        {
            // Does not log out here. It asks the main window to show a logout confirmation. If the
            // current application is not App, nothing happens.
            _log.Info("Logout: publishing OpenLogoutConfirm intent");
            if (Application.Current is App app)
            {
                await app.OpenMainWindowIntentAsync(WebIntent.OpenLogoutConfirm);
            }
        }

        #region 私有方法

        private async Task RefreshLoginStateAsync()
        {
            // The version is captured before the await. For example, if it is 3 when the query
            // starts and a host callback raises it to 4 meanwhile, the stale query result is
            // dropped.
            var startVersion = Interlocked.Read(ref _loginStateVersion);
            // The cached login info is used first, and the service is only queried when no cached
            // info exists.
            var loginInfo = AccountService.Instance.CurrentLoginInfo
                            ?? await AccountService.Instance.GetLoginInfoAsync();
            // A null result changes nothing.
            if (loginInfo is null)
            {
                return;
            }

            if (startVersion != Interlocked.Read(ref _loginStateVersion))
            {
                _log.Info("LoginState: skip stale initial query result");
                return;
            }
            await ApplyLoginStateAsync(loginInfo, "initial-query");
        }

        /// <summary>
        /// Joins the login flag, user id, avatar URL and nickname with "|", with nulls as empty
        /// strings. For example, a logged-in "u1" with no avatar and nickname "N" gives "1|u1||N".
        /// </summary>
        private static string BuildLoginStateFingerprint(LoginInfo info)
        {
            return string.Join("|", new[]
            {
                info.IsLoggedIn ? "1" : "0",
                info.UserId ?? string.Empty,
                info.AvatarUrl ?? string.Empty,
                info.Nickname ?? string.Empty
            });
        }

        /// <summary>
        /// 宿主回调登录状态变更
        /// </summary>
        private void OnLoginStateChanged(LoginInfo info)
        {
            // The version is bumped on the callback thread before dispatching, so any initial
            // query already running is treated as stale even while this apply is still queued.
            Interlocked.Increment(ref _loginStateVersion);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                // The dispatcher starts the async apply on the UI thread. The Task it returns is
                // not awaited.
                dispatcher.BeginInvoke(new Func<Task>(() => ApplyLoginStateAsync(info, "host-callback")));
                return;
            }
            // Already on the UI thread: the apply is started fire-and-forget.
            _ = ApplyLoginStateAsync(info, "host-callback");
        }

        private static string ResolveElteriaIconFile()
        {
            // A new installation service is created on each call, and the icon reflects the
            // installation state at that moment.
            var elteriaInstallationService = new ElteriaInstallationService();
            return elteriaInstallationService.IsSuperElteriaInstalled()
                ? "SuperElteria_Normal.svg"
                : "ElteriaApp.svg";
        }

        public static void InitIconMap(string theme = "Dark")
        {
            // The theme is stored statically so RefreshElteriaButtons can rebuild with the same
            // theme. The SVG cache is cleared so icons from the previous theme are not reused.
            _currentIconTheme = theme;
            SvgIconConverter.ClearCache();

            AddFunctionType(FunctionType.LanviRa, "LanviRa.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.Miracast, "Miracast.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.SmartShareDesktop, "SmartShareDesktop.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.HotSpotShare, "HotSpotShare.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.KeyboardMouseShare, "KeyboardMouseShare.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.Clipboard, "Clipboard.svg", null, _currentIconTheme);

            AddFunctionType(FunctionType.NoiseReduction, "NoiseReduction.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.SubtitleTranscription, "SubtitleTranscription.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.PortraitCenter, "PortraitCenter.svg", null, _currentIconTheme);

            // This icon depends on installation state, which is why RefreshElteriaButtons rebuilds
            // the whole map when that state changes.
            AddFunctionType(FunctionType.ElteriaApp, ResolveElteriaIconFile(), null, _currentIconTheme);
            AddFunctionType(FunctionType.BratelixAISearch, "BratelixAISearch.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.ScreenTouch, "ScreenTouch.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.EyeProtection, "EyeProtection.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.Calc, "Calc.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.Notebook, "Notebook.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.ScreenShot, "ScreenShot.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.TaskManager, "TaskManager.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.Recorder, "Recorder.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.Magnifier, "Magnifier.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.LiveCaption, "LiveCaption.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.PersonalKnowledgeBase, "PersonalKnowledgeBase.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.AiXX, "AiDocument.svg", null, _currentIconTheme);

            // PcCleaner and SystemOptimization are given the same icon file.
            AddFunctionType(FunctionType.PcCleaner, "SystemOptimization_Normal.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.SystemAccelerate, "SystemAccelerate.svg", null, _currentIconTheme);
            AddFunctionType(FunctionType.SystemOptimization, "SystemOptimization_Normal.svg", null, _currentIconTheme);

            // Listeners are notified once, after all types are registered.
            FunctionIconMap.NotifyRefreshed();
        }


        /// <summary>
        /// Adds "_Opened" before the extension and drops any directory part. For example,
        /// "icons/Calc.svg" becomes "Calc_Opened.svg", and "Calc" becomes "Calc_Opened".
        /// </summary>
        private static string DeriveOpenedName(string fileName)
        {
            // "xxx.svg" -> "xxx_Opened.svg"
            var ext = System.IO.Path.GetExtension(fileName);
            return System.IO.Path.GetFileNameWithoutExtension(fileName) + "_Opened" + ext;
        }

        /// <summary>
        /// 初始化按钮列表
        /// </summary>
        public void InitButtons()
        {
            // The catalog must exist before the saved or default layout is applied. Available and
            // removable buttons are then computed from that result.
            BuildButtonCatalog();
            var initialTypes = LoadPersistedLayoutOrDefault();
            ApplyAddedButtonTypes(initialTypes);
            RefreshAvailableButtons();
            RefreshCanRemoveButtons();
            ApplySubtitleTranscriptionState(_subtitleTranscriptionService.RefreshRunningState());
            // These loads are started without awaiting. The buttons already exist when their
            // states arrive, and each load marks its own button later.
            LoadScreenTouchStateAsync();
            LoadEyeProtectionStateAsync();
            LoadPortraitCenterStateAsync();
            LoadNoiseReductionStateAsync();
        }

        public void RefreshElteriaButtons()
        {
            // Runs only while the view model is live, and rebuilds only when the installation
            // state differs from the last one seen. The first call, while the stored state is
            // still unset, always rebuilds.
            if (_disposed)
            {
                return;
            }

            var state = _elteriaInstallationService.GetInstallationState();
            if (_elteriaInstallationState == state)
            {
                return;
            }

            _log.Info($"RefreshElteriaButtons: state={_elteriaInstallationState?.ToString() ?? "<uninitialized>"}->{state}");
            _elteriaInstallationState = state;
            // The icon map is rebuilt before the catalog so the rebuilt buttons pick up the new
            // icon.
            InitIconMap(_currentIconTheme);
            BuildButtonCatalog();
            ApplyAddedButtonTypes(LoadPersistedLayoutOrDefault());
            RefreshAvailableButtons();
            RefreshCanRemoveButtons();
            _ = LoadNoiseReductionStateAsync();
        }

        private async Task LoadNoiseReductionStateAsync()
        {
            try
            {
                // ConfigureAwait(false) may resume on a pool thread. That is why the result is
                // applied through the UI-thread helper.
                var success = await _noiseSuppressionService.RefreshAsync().ConfigureAwait(false);
                if (!success)
                {
                    _log.Warn("NoiseReduction: initial state refresh returned false");
                }
                // The button is updated on success, on a false result, and after an exception, so
                // it always reflects the service's current flags.
                ApplyNoiseReductionStateOnUiThread();
            }
            catch (Exception ex)
            {
                _log.Error($"NoiseReduction: initial state refresh failed: {AppLog.MaskMessage(ex.Message)}", ex);
                ApplyNoiseReductionStateOnUiThread();
            }
        }

        /// <summary>
        /// Both handlers ignore their arguments and re-read the service's mic and speaker flags.
        /// </summary>
        private void OnMicNoiseStateChanged(bool _, NsMicType __)
        {
            ApplyNoiseReductionStateOnUiThread();
        }

        private void OnSpeakerNoiseStateChanged(bool _)
        {
            ApplyNoiseReductionStateOnUiThread();
        }

        private void ApplyNoiseReductionStateOnUiThread()
        {
            // Checked again when the queued call re-enters, so work posted before disposal does
            // nothing afterwards.
            if (_disposed)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(ApplyNoiseReductionStateOnUiThread));
                return;
            }

            // The button counts as opened if either microphone or speaker noise suppression is on,
            // and as closed only when both are off.
            if (_noiseSuppressionService.MicNsIsOn || _noiseSuppressionService.SpeakerNsIsOn)
            {
                SetFunctionButtonOpened(FunctionType.NoiseReduction);
            }
            else
            {
                SetFunctionButtonClosed(FunctionType.NoiseReduction);
            }
        }
        #endregion


    }
}
