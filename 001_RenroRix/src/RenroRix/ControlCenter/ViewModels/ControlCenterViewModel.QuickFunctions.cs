/*
 * Implements the control center's quick-function commands, each of which launches a tool or
 * toggles a feature and shows the outcome on that function's button through the shared opened,
 * closed, opening and enabled setters and error tips. The toggles for subtitle transcription,
 * portrait center and screen touch each use a busy flag to drop repeated clicks. They read the
 * real state from a service, request the opposite, and put the button back to its earlier state
 * when the request fails. Callbacks for subtitle, HDR and eye-protection changes move onto the WPF
 * dispatcher thread before they touch button state. The SmartShare desktop and hotspot commands
 * connect straight away when exactly one suitable device exists, and otherwise raise an event that
 * opens a device list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Services.SmartShare;
using ResStrings = RenroRix.Resources.Strings;

namespace RenroRix.ControlCenter.ViewModels;

/// <summary>
/// 控制中心页面ViewModel
/// </summary>
public partial class ControlCenterViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The toolkit generates a bindable command from this method; a click while Miracast shows as
    /// opened closes the cast instead of listing devices.
    /// </summary>
    [RelayCommand]
    private async Task Castscreen()
    {
        if (IsFunctionButtonOpened(FunctionType.Miracast))
        {
            await CloseMiracastAsync();
            return;
        }

        _log.Info("Castscreen: opening device list");
        // Opening only raises the event, so the view decides what the list shows; with no
        // subscriber the click does nothing.
        OpenMiracastDeviceListRequested?.Invoke();
    }

    [RelayCommand]
    private void LanviRa()
    {
        // The control center is asked to hide before the open event fires, unlike NoiseReduction,
        // which leaves it visible.
        RequestHideControlCenter(FunctionType.LanviRa);
        OpenLanviRaRequested?.Invoke();
    }

    [RelayCommand]
    private void NoiseReduction()
    {
        OpenNoiseSuppressionRequested?.Invoke();
    }

    [RelayCommand]
    private async Task SubtitleTranscription()
    {
        // The check here and the set below both run before the first await, so on the UI thread a
        // second click cannot pass between them.
        if (_isSubtitleTranscriptionBusy)
        {
            return;
        }

        var currentModel = PerformanceModeModelProvider.CurrentModel;
        // The model check comes before the busy flag, so an unsupported model gets the error tip
        // on every click without calling the service.
        if (!DeviceModelConfig.IsSubtitleTranscriptionSupported(currentModel))
        {
            ShowFunctionButtonErrorTip(FunctionType.SubtitleTranscription, ResStrings.ControlCenter_SubtitleTranscriptionOpenFailed);
            _log.Info($"SubtitleTranscription not supported on this model: {currentModel}");
            return;
        }

        _isSubtitleTranscriptionBusy = true;
        try
        {
            // Direction comes from the process, not the button, so a button that is out of sync
            // still toggles what is actually running.
            var result = _subtitleTranscriptionService.IsProcessRunning()
                ? await _subtitleTranscriptionService.StopAsync()
                : await _subtitleTranscriptionService.StartAsync();

            // The button is re-synced from the refreshed process state whether or not the call
            // succeeded; a failed start therefore leaves the button closed if nothing is running.
            ApplySubtitleTranscriptionState(_subtitleTranscriptionService.RefreshRunningState());
            if (!result.Success)
            {
                ShowFunctionButtonErrorTip(FunctionType.SubtitleTranscription, ResStrings.ControlCenter_SubtitleTranscriptionOpenFailed);
                _log.Warn($"SubtitleTranscription toggle failed: {AppLog.MaskMessage(result.Error ?? string.Empty)}");
            }
        }
        catch (Exception ex)
        {
            // The exception path also re-syncs from the process before it shows the tip, so the
            // button reflects reality rather than the click.
            ApplySubtitleTranscriptionState(_subtitleTranscriptionService.RefreshRunningState());
            ShowFunctionButtonErrorTip(FunctionType.SubtitleTranscription, ResStrings.ControlCenter_SubtitleTranscriptionOpenFailed);
            _log.Error($"SubtitleTranscription toggle failed: {AppLog.MaskMessage(ex.Message)}", ex);
        }
        finally
        {
            _isSubtitleTranscriptionBusy = false;
        }
    }

    /// <summary>
    /// The service may raise this off the UI thread; the method re-posts itself to the dispatcher,
    /// and the repost checks _disposed again when it runs. With no Application it applies on the
    /// calling thread.
    /// </summary>
    private void OnSubtitleTranscriptionRunningStateChanged(bool running)
    {
        if (_disposed)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // BeginInvoke queues the call and returns at once; the returned operation is
            // discarded.
            _ = dispatcher.BeginInvoke(() => OnSubtitleTranscriptionRunningStateChanged(running));
            return;
        }

        ApplySubtitleTranscriptionState(running);
    }

    private void ApplySubtitleTranscriptionState(bool running)
    {
        if (running)
        {
            SetFunctionButtonOpened(FunctionType.SubtitleTranscription);
        }
        else
        {
            SetFunctionButtonClosed(FunctionType.SubtitleTranscription);
        }
    }

    [RelayCommand]
    private async Task PortraitCenter()
    {
        if (_isPortraitCenterBusy)
        {
            return;
        }

        // This static support check disables the button and shows a literal tip instead of the
        // resource string used elsewhere.
        if (!IsFunctionSupported(FunctionType.PortraitCenter))
        {
            SetFunctionButtonEnable(FunctionType.PortraitCenter, false);
            ShowFunctionButtonErrorTip(FunctionType.PortraitCenter, "该功能不可用");
            return;
        }

        _isPortraitCenterBusy = true;
        // Captured before any await so every failure path can put the button back where it was.
        var oldOpened = IsFunctionButtonOpened(FunctionType.PortraitCenter);
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI context, which the button
            // setters that follow need.
            var state = await _portraitCenterService.GetStateAsync().ConfigureAwait(true);
            // IsSupported must be exactly true, so null counts as unsupported, and IsEnabled must
            // hold a value, which is bound to currentEnabled.
            if (state.IsSupported != true || state.IsEnabled is not { } currentEnabled)
            {
                SetFunctionButtonEnable(FunctionType.PortraitCenter, false);
                RestorePortraitCenterState(oldOpened);
                ShowFunctionButtonErrorTip(FunctionType.PortraitCenter, "该功能不可用");
                return;
            }

            // The new state flips what the service reported, not the button: reported false gives
            // target true even if the button looked opened.
            var target = !currentEnabled;
            // The opening state is shown only after the state read succeeds; ScreenTouch shows it
            // before reading.
            SetFunctionButtonOpening(FunctionType.PortraitCenter);
            var result = await _portraitCenterService.SetStateAsync(target).ConfigureAwait(true);
            if (!result.Success)
            {
                RestorePortraitCenterState(oldOpened);
                ShowFunctionButtonErrorTip(FunctionType.PortraitCenter, ResStrings.ControlCenter_FunctionDisabledTip);
                _log.Warn($"PortraitCenter toggle failed: {AppLog.MaskMessage(result.Error ?? string.Empty)}");
                return;
            }

            // Prefers the state the service confirms; when it returns null the target is assumed
            // reached, so target true with IsEnabled null opens the button.
            ApplyPortraitCenterState(result.IsEnabled ?? target);
        }
        catch (Exception ex)
        {
            RestorePortraitCenterState(oldOpened);
            ShowFunctionButtonErrorTip(FunctionType.PortraitCenter, ResStrings.ControlCenter_FunctionDisabledTip);
            _log.Error($"PortraitCenter toggle failed: {AppLog.MaskMessage(ex.Message)}", ex);
        }
        finally
        {
            _isPortraitCenterBusy = false;
        }
    }

    [RelayCommand]
    private async Task Clipboard()
    {
        // Only a running App instance can open the clipboard window; otherwise the click is logged
        // and ignored.
        if (System.Windows.Application.Current is not App app)
        {
            _log.Warn("Clipboard command ignored because application is unavailable");
            return;
        }

        RequestHideControlCenter(FunctionType.Clipboard);
        // The control center is already hidden when the window opens; the literal "control_center"
        // is passed through unchanged.
        await app.OpenClipboardWindowAsync("control_center").ConfigureAwait(true);
    }

    [RelayCommand]
    private void Calc()
    {
        OpenWindowsProcess(FunctionType.Calc, "calc.exe");
    }
    
    [RelayCommand]
    private void Notebook()
    {
        OpenWindowsProcess(FunctionType.Notebook, "notepad.exe");
    }
    
    [RelayCommand]
    private void ScreenShot()
    {
        OpenWindowsProcess(FunctionType.ScreenShot, "snippingtool.exe");
    }

    [RelayCommand]
    private void TaskManager()
    {
        OpenWindowsProcess(FunctionType.TaskManager, "taskmgr.exe");
    }

    [RelayCommand]
    private async Task ScreenTouch()
    {
        if (_isScreenTouchBusy)
        {
            return;
        }

        _isScreenTouchBusy = true;
        var oldOpened = IsFunctionButtonOpened(FunctionType.ScreenTouch);
        try
        {
            // Opening is shown before the state read, so the unsupported path must close the
            // button again, which SetScreenTouchUnsupported does.
            SetFunctionButtonOpening(FunctionType.ScreenTouch);

            var state = await _screenTouchService.GetStateAsync();
            if (!state.IsSupported)
            {
                SetScreenTouchUnsupported(state.Error);
                return;
            }

            // Flips the reported state, or the captured button state when the service gives null:
            // IsEnabled null with oldOpened true gives target false.
            var target = !(state.IsEnabled ?? oldOpened);
            var current = await _screenTouchService.SetStateAsync(target);
            if (!current.Success)
            {
                RestoreScreenTouchState(oldOpened);
                ShowFunctionButtonErrorTip(FunctionType.ScreenTouch, ResStrings.ControlCenter_FunctionDisabledTip);
                _log.Warn($"ScreenTouch set failed: {AppLog.MaskMessage(current.Error ?? string.Empty)}");
                return;
            }
            // If the view model was disposed during the awaits, the button and main window are
            // left untouched; the finally block still clears the busy flag.
            if (_disposed)
            {
                return;
            }
            ApplyScreenTouchState(current.IsEnabled ?? target);
            // The web view hears of the change only when the service confirmed a definite value;
            // with IsEnabled null the button follows target but nothing is published.
            if (current.IsEnabled is { } onOff && System.Windows.Application.Current?.MainWindow is MainWindow mainWindow)
            {
                mainWindow.WebViewService.PublishEvent("register_screen_touch_btn", new System.Text.Json.Nodes.JsonObject
                {
                    ["btn_switch"] = onOff ? 1 : 0,
                });
            }
        }
        catch (Exception ex)
        {
            RestoreScreenTouchState(oldOpened);
            ShowFunctionButtonErrorTip(FunctionType.ScreenTouch, ResStrings.ControlCenter_FunctionDisabledTip);
            _log.Error($"ScreenTouch toggle failed: {AppLog.MaskMessage(ex.Message)}", ex);
        }
        finally
        {
            _isScreenTouchBusy = false;
        }
    }
    
    [RelayCommand]
    private Task Recorder()
    {
        // Entry actions pass the service method as a delegate for RunEntryActionAsync to run under
        // this function type.
        return RunEntryActionAsync(FunctionType.Recorder, _actionService.OpenRecorderAsync);
    }
    
    [RelayCommand]
    private void Magnifier()
    {
        OpenWindowsProcess(FunctionType.Magnifier, "magnify.exe");
    }

    [RelayCommand]
    private void LiveCaption()
    {
        // Built as a full path from the system directory, while the other launchers pass bare
        // executable names.
        OpenWindowsProcess(FunctionType.LiveCaption, System.IO.Path.Combine(Environment.SystemDirectory, "LiveCaptions.exe"));
    }

    public Task RefreshScreenTouchStateAsync()
    {
        return LoadScreenTouchStateAsync();
    }

    private async Task LoadScreenTouchStateAsync()
    {
        // Up to three reads, with a wait of 250 ms after the first and 500 ms after the second,
        // and none after the last. If all three fail or return no value, the opened or closed
        // state stays as it was.
        const int attempts = 3;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                var state = await _screenTouchService.GetStateAsync();
                if (!state.IsSupported)
                {
                    SetScreenTouchUnsupported(state.Error);
                    return;
                }

                // Enabled before checking the value, so a supported device with an unknown state
                // still leaves the button clickable.
                SetFunctionButtonEnable(FunctionType.ScreenTouch, true);
                if (state.IsEnabled is { } enabled)
                {
                    ApplyScreenTouchState(enabled);
                    return;
                }

                // A null service error is logged as "state value missing" so the retry reason is
                // never blank.
                _log.Warn($"ScreenTouch state unavailable: attempt={attempt}/{attempts}, error={AppLog.MaskMessage(state.Error ?? "state value missing")}");
            }
            catch (Exception ex)
            {
                _log.Warn($"ScreenTouch state load failed: attempt={attempt}/{attempts}, error={AppLog.MaskMessage(ex.Message)}", ex);
            }

            if (attempt < attempts)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt));
            }
        }
    }

    /// <summary>
    /// Unlike the restore helper below, this also re-enables the button, because a confirmed state
    /// implies support.
    /// </summary>
    private void ApplyScreenTouchState(bool enabled)
    {
        SetFunctionButtonEnable(FunctionType.ScreenTouch, true);
        if (enabled)
        {
            SetFunctionButtonOpened(FunctionType.ScreenTouch);
        }
        else
        {
            SetFunctionButtonClosed(FunctionType.ScreenTouch);
        }
    }

    private void RestoreScreenTouchState(bool opened)
    {
        if (opened)
        {
            SetFunctionButtonOpened(FunctionType.ScreenTouch);
        }
        else
        {
            SetFunctionButtonClosed(FunctionType.ScreenTouch);
        }
    }

    /// <summary>
    /// Closes before disabling, so the button never stays disabled while showing as opened; a null
    /// reason is logged as empty.
    /// </summary>
    private void SetScreenTouchUnsupported(string reason)
    {
        SetFunctionButtonClosed(FunctionType.ScreenTouch);
        SetFunctionButtonEnable(FunctionType.ScreenTouch, false);
        ShowFunctionButtonErrorTip(FunctionType.ScreenTouch, ResStrings.ControlCenter_FunctionDisabledTip);
        _log.Warn($"ScreenTouch unsupported: {AppLog.MaskMessage(reason ?? string.Empty)}");
    }

    public Task RefreshEyeProtectionStateAsync()
    {
        return LoadEyeProtectionStateAsync();
    }

    private async Task LoadEyeProtectionStateAsync()
    {
        // A refresh already in progress makes this call return at once instead of queuing a second
        // load.
        if (_isEyeProtectionBusy)
        {
            return;
        }

        _isEyeProtectionBusy = true;
        try
        {
            // The info is fetched first because the state query needs its Version; it is also kept
            // in the field that HasEyeProtectionSubPage reads.
            _eyeProtectionInfo = await _eyeProtectionService.GetInfoAsync();
            var stateTask = _eyeProtectionService.GetStateAsync(_eyeProtectionInfo.Version);
            var hdrTask = _eyeProtectionService.GetHdrStateAsync();
            // State and HDR are queried concurrently; the awaits afterwards only unwrap finished
            // results. If either throws, the catch logs it and _isHdrEnabled keeps its old value.
            await Task.WhenAll(stateTask, hdrTask);
            var state = await stateTask;
            var hdrState = await hdrTask;
            // An unknown HDR state counts as off, so it alone never disables the button.
            _isHdrEnabled = hdrState.IsEnabled ?? false;
            if (!state.IsSupported)
            {
                // The Dynamic version keeps the button enabled and only logs when its state is
                // unavailable; other versions are closed, disabled and tipped.
                if (_eyeProtectionInfo.Version == EyeProtectionVersion.Dynamic)
                {
                    SetFunctionButtonEnable(FunctionType.EyeProtection, true);
                    _log.Warn($"EyeProtection dynamic state unavailable: {AppLog.MaskMessage(state.Error ?? string.Empty)}");
                }
                else
                {
                    SetEyeProtectionUnsupported(state.Error);
                }
                return;
            }

            SetFunctionButtonEnable(FunctionType.EyeProtection, true);
            // A null IsEnabled leaves the button enabled but does not change opened or closed.
            if (state.IsEnabled is { } enabled)
            {
                ApplyEyeProtectionState(enabled);
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"EyeProtection state refresh failed: {AppLog.MaskMessage(ex.Message)}", ex);
        }
        finally
        {
            _isEyeProtectionBusy = false;
        }
    }

    private void ApplyEyeProtectionState(bool enabled)
    {
        // HDR on without a sub page disables the button and leaves its opened state untouched: HDR
        // on with a non-Dynamic version disables it, while Dynamic stays enabled.
        if (_isHdrEnabled && !HasEyeProtectionSubPage)
        {
            SetFunctionButtonEnable(FunctionType.EyeProtection, false);
            return;
        }

        SetFunctionButtonEnable(FunctionType.EyeProtection, true);
        if (enabled)
        {
            SetFunctionButtonOpened(FunctionType.EyeProtection);
        }
        else
        {
            SetFunctionButtonClosed(FunctionType.EyeProtection);
        }
    }

    /// <summary>
    /// Applies the same HDR rule as ApplyEyeProtectionState but never changes opened or closed, so
    /// an HDR change alone does not alter the on or off display.
    /// </summary>
    private void ApplyEyeProtectionButtonState()
    {
        if (_isHdrEnabled && !HasEyeProtectionSubPage)
        {
            SetFunctionButtonEnable(FunctionType.EyeProtection, false);
            return;
        }
        SetFunctionButtonEnable(FunctionType.EyeProtection, true);
    }

    /// <summary>
    /// Null info compares unequal, so before the first load any HDR-on signal disables the button.
    /// </summary>
    private bool HasEyeProtectionSubPage { 
        get {
            return _eyeProtectionInfo?.Version == EyeProtectionVersion.Dynamic;
        }
    }

    private void OnHdrEnabledStatusChanged(bool hdrEnabled)
    {
        if (_disposed)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() => OnHdrEnabledStatusChanged(hdrEnabled));
            return;
        }

        // Stored before the rule is applied, so later state callbacks also see the new HDR value.
        _isHdrEnabled = hdrEnabled;
        ApplyEyeProtectionButtonState();
    }

    /// <summary>
    /// Sets only opened or closed and leaves the enabled flag as it is.
    /// </summary>
    private void RestoreEyeProtectionState(bool opened)
    {
        if (opened)
        {
            SetFunctionButtonOpened(FunctionType.EyeProtection);
        }
        else
        {
            SetFunctionButtonClosed(FunctionType.EyeProtection);
        }
    }

    private void SetEyeProtectionUnsupported(string reason)
    {
        SetFunctionButtonClosed(FunctionType.EyeProtection);
        SetFunctionButtonEnable(FunctionType.EyeProtection, false);
        ShowFunctionButtonErrorTip(FunctionType.EyeProtection, ResStrings.ControlCenter_FunctionDisabledTip);
        _log.Warn($"EyeProtection unsupported: {AppLog.MaskMessage(reason ?? string.Empty)}");
    }

    /// <summary>
    /// Besides updating the button, forwards the change to the web view as a JS response with
    /// queryId -1 and error code 0.
    /// </summary>
    private void OnEyeProtectionStateChanged(bool enabled, int? type)
    {
        if (_disposed)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() => OnEyeProtectionStateChanged(enabled, type));
            return;
        }

        ApplyEyeProtectionState(enabled);
        if (System.Windows.Application.Current?.MainWindow is MainWindow mainWindow)
        {
            var data = new System.Text.Json.Nodes.JsonObject
            {
                ["on_off"] = enabled ? 1 : 0,
            };
            // The type field is added only when the caller supplied one, so consumers must treat
            // it as optional.
            if (type is { } eyeProtectionType)
            {
                data["type"] = eyeProtectionType;
            }

            // Wrapped as code 0, the data object and an empty message; the JsonObject is
            // serialized as a nested object.
            var responseData = System.Text.Json.JsonSerializer.Serialize(new
            {
                code = 0,
                data,
                msg = "",
            });
            mainWindow.WebViewService.HandleJsResponse(
                "register_eye_protection_change",
                responseData,
                queryId: -1,
                errorCode: 0,
                requestParamsJson: null);
        }
    }

    [RelayCommand]
    private Task SystemOptimization()
    {
        return RunEntryActionAsync(FunctionType.SystemOptimization, _actionService.OpenSystemOptimizationAsync);
    }

    [RelayCommand]
    private async Task SmartShareDesktop()
    {
        // 开关逻辑：如果桌面共享已打开，再次点击关闭
        if (IsFunctionButtonOpened(FunctionType.SmartShareDesktop))
        {
            await CloseSmartShareDesktopAsync();
            return;
        }

        string? pendingDeviceId = null;
        try
        {
            // 检查 SmartShare 是否已连接
            if (!SmartShareService.Instance.IsConnected)
            {
                _log.Info("SmartShareDesktop: SmartShare not connected, opening list immediately");
                // The list opens before the connection is started, so the user does not wait for
                // SmartShare to connect.
                OpenSmartshareDesktopDeviceListRequested?.Invoke();
                EnsureSmartShareConnected();
                return;
            }

            var devices = await SmartShareService.Instance.GetDeviceListAsync();
            // Only devices with DeviceType 1 that also offer the Mirror feature qualify for
            // desktop sharing.
            var targets = devices.Where(d => d.DeviceType == 1 && d.HasFeature(DeviceFeatureType.Mirror)).ToList();

            // Exactly one target connects directly; zero or several open the list, so zero targets
            // still shows it.
            if (targets.Count == 1)
            {
                _log.Info($"SmartShareDesktop: single device found, opening → {targets[0].Name}");
                // Set before any call that can throw, so the catch block knows which device's
                // synergy state to reset.
                pendingDeviceId = targets[0].IdHash;
                RememberFunctionDevice(FunctionType.SmartShareDesktop, pendingDeviceId);
                SetFunctionButtonOpening(FunctionType.SmartShareDesktop);
                UpdateDeviceSynergyState(
                    targets[0].IdHash,
                    DeviceSynergyState.PhoneScreen,
                    DeviceSubWorkState.Opening);
                // On false the device goes back to Normal and the button closes, undoing the
                // opening state set above.
                if (!await SmartShareService.Instance.OpenDesktopAsync(targets[0].IdHash, 1))
                {
                    _log.Warn("SmartShareDesktop: OpenDesktopAsync returned false");
                    UpdateDeviceSynergyState(
                        targets[0].IdHash,
                        DeviceSynergyState.PhoneScreen,
                        DeviceSubWorkState.Normal);
                    SetFunctionButtonClosed(FunctionType.SmartShareDesktop);
                    ShowFunctionButtonErrorTip(FunctionType.SmartShareDesktop, GetStringResource("ControlCenter_ConnectFailed", "连接失败"));
                }
            }
            else
            {
                _log.Info($"SmartShareDesktop: {targets.Count} devices, opening list");
                OpenSmartshareDesktopDeviceListRequested?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // The device is reset only when one was picked; a failure while fetching the list just
            // closes the button.
            if (!string.IsNullOrWhiteSpace(pendingDeviceId))
            {
                UpdateDeviceSynergyState(
                    pendingDeviceId,
                    DeviceSynergyState.PhoneScreen,
                    DeviceSubWorkState.Normal);
            }
            SetFunctionButtonClosed(FunctionType.SmartShareDesktop);
            ShowFunctionButtonErrorTip(FunctionType.SmartShareDesktop, GetStringResource("ControlCenter_ConnectFailed", "连接失败"));
            _log.Error($"SmartShareDesktop failed: {AppLog.MaskMessage(ex.Message)}", ex);
        }
    }

    [RelayCommand]
    private async Task HotSpotShare()
    {
        // 开关逻辑：如果热点共享已开启，再次点击关闭
        if (IsFunctionButtonOpened(FunctionType.HotSpotShare))
        {
            await CloseHotSpotShareAsync();
            return;
        }

        string? pendingDeviceId = null;
        try
        {
            // 检查 SmartShare 是否已连接
            if (!SmartShareService.Instance.IsConnected)
            {
                _log.Info("HotSpotShare: SmartShare not connected, opening list immediately");
                OpenHotSpotDeviceListRequested?.Invoke();
                EnsureSmartShareConnected();
                return;
            }

            var devices = await SmartShareService.Instance.GetDeviceListAsync();
            // Any device with the Hotspot feature qualifies; unlike desktop sharing there is no
            // DeviceType filter.
            var targets = devices.Where(d => d.HasFeature(DeviceFeatureType.Hotspot)).ToList();

            if (targets.Count == 1)
            {
                // The device name is masked in this log line, while the desktop branch logs it as
                // is.
                _log.Info($"HotSpotShare: single device found, connecting → {AppLog.MaskMessage(targets[0].Name)}");
                pendingDeviceId = targets[0].IdHash;
                RememberFunctionDevice(FunctionType.HotSpotShare, pendingDeviceId);
                SetFunctionButtonOpening(FunctionType.HotSpotShare);
                UpdateDeviceSynergyState(
                    targets[0].IdHash,
                    DeviceSynergyState.NetCollab,
                    DeviceSubWorkState.Opening);
                // On false the NetCollab state is reset to Normal and the button closed, mirroring
                // the desktop failure path.
                if (!await SmartShareService.Instance.ConnectNetCollabAsync(targets[0].IdHash, 0))
                {
                    _log.Warn("HotSpotShare: ConnectNetCollabAsync returned false");
                    UpdateDeviceSynergyState(
                        targets[0].IdHash,
                        DeviceSynergyState.NetCollab,
                        DeviceSubWorkState.Normal);
                    SetFunctionButtonClosed(FunctionType.HotSpotShare);
                    ShowFunctionButtonErrorTip(FunctionType.HotSpotShare, GetStringResource("ControlCenter_ConnectFailed", "连接失败"));
                }
            }
            else
            {
                _log.Info($"HotSpotShare: {targets.Count} devices, opening list");
                OpenHotSpotDeviceListRequested?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // Resets the device only if one was chosen before the exception, then closes the
            // button and shows the connect-failed tip.
            if (!string.IsNullOrWhiteSpace(pendingDeviceId))
            {
                UpdateDeviceSynergyState(
                    pendingDeviceId,
                    DeviceSynergyState.NetCollab,
                    DeviceSubWorkState.Normal);
            }
            SetFunctionButtonClosed(FunctionType.HotSpotShare);
            ShowFunctionButtonErrorTip(FunctionType.HotSpotShare, GetStringResource("ControlCenter_ConnectFailed", "连接失败"));
            _log.Error($"HotSpotShare failed: {AppLog.MaskMessage(ex.Message)}", ex);
        }
    }
}
