/*
 * Wires the control center's entry buttons to their actions and keeps each function button's
 * opened, opening, busy and error-tip state. Entry actions go through RunEntryActionAsync, which
 * hides the panel on success or shows a timed error tip. ScheduleTemporaryFunctionErrorTipClear
 * later removes that tip. Close actions look up the device remembered for a function and mark it
 * as closing, but do not set the final button state on success. ApplyLoginStateAsync merges
 * incoming login info with what is shown and skips duplicates by fingerprint. It loads avatars
 * with version and cancellation checks so an older load cannot overwrite a newer one. Button
 * helpers only act on types present in the function lookup.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Resources;
using RenroRix.Services;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;
using static System.Text.Json.JsonSerializer;

namespace RenroRix.ControlCenter.ViewModels;

public partial class ControlCenterViewModel
{
    private static readonly AppLogger _log = AppLog.For<ControlCenterViewModel>();

    private static string _currentIconTheme = "Dark";

    /// <summary>
    /// Each command property builds its command on first read with ??= and caches it in the
    /// matching field below, so every binding gets the same instance.
    /// </summary>
    public IAsyncRelayCommand ElteriaAppCommand => elteriaAppCommand ??= new AsyncRelayCommand(ElteriaApp);

    public IRelayCommand PersonalKnowledgeBaseCommand => personalKnowledgeBaseCommand ??= new RelayCommand(PersonalKnowledgeBase);

    public IAsyncRelayCommand BratelixAISearchCommand => bratelixAISearchCommand ??= new AsyncRelayCommand(BratelixAISearch);

    public IRelayCommand AiXXCommand => aiXXCommand ??= new RelayCommand(AiXX);

    public IAsyncRelayCommand PcCleanerCommand => pcCleanerCommand ??= new AsyncRelayCommand(PcCleaner);

    public IAsyncRelayCommand SystemAccelerateCommand => systemAccelerateCommand ??= new AsyncRelayCommand(SystemAccelerate);

    public IAsyncRelayCommand EyeProtectionCommand => eyeProtectionCommand ??= new AsyncRelayCommand(EyeProtection);

    public IRelayCommand OpenDeviceCenterCommand => openDeviceCenterCommand ??= new RelayCommand(OpenDeviceCenter);

    public IRelayCommand<DeviceModel> DevicePanelClickCommand => devicePanelClickCommand ??= new RelayCommand<DeviceModel>(DevicePanelClick);

    /// <summary>按当前主题加载图标，并向 <see cref="FunctionIconMap"/> 注册。普通图标缺失时 Warn 并跳过注册。</summary>
    private static void AddFunctionType(
        FunctionType type,
        string normalFile,
        string? openedFile,
        string theme)
    {
        var icon = LoadSvg(normalFile, theme);
        if (icon is null)
        {
            AppLog.Warn($"[IconMap] missing svg: {normalFile} (theme={theme}, type={type})");
            return;
        }

        // With no explicit opened file, the opened icon comes from a name derived from the normal
        // file, loaded through TryLoadSvg instead of LoadSvg.
        var iconOpened = openedFile != null
            ? LoadSvg(openedFile, theme)
            : TryLoadSvg(DeriveOpenedName(normalFile), theme);

        FunctionIconMap.Register(type, new IconSet(icon, iconOpened));
    }

    /// <summary>
    /// Bundles what a function button needs: its type, text, command, enabled flag, disabled tip
    /// and context menu items.
    /// </summary>
    private sealed record ButtonDescriptor(FunctionType Type, string Description, System.Windows.Input.ICommand Command,
        bool Enable, string DisabledTip, List<ContextMenuItem> ContextMenuItems);

    /// <summary>
    /// Keeps at most one pending clear per function type, so showing a new tip restarts the
    /// countdown instead of stacking timers.
    /// </summary>
    private void ScheduleTemporaryFunctionErrorTipClear(FunctionModel model)
    {
        // Type and tip text are captured now so the callback can later tell whether the model or
        // its tip changed meanwhile.
        var type = model.Type;
        var errorText = model.ErrorTipText;

        // Cancelling the old source runs its registered callback at once, but the entry was
        // already removed, so that callback returns without clearing anything.
        if (_functionErrorTipTimeouts.Remove(type, out var oldTimeout))
        {
            oldTimeout.Cancel();
            oldTimeout.Dispose();
        }

        // The source cancels itself after FunctionErrorTipDurationMilliseconds, which is what
        // fires the callback registered below.
        var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(FunctionErrorTipDurationMilliseconds));
        _functionErrorTipTimeouts[type] = timeout;

        // Running the callback on the captured synchronization context lets it set model
        // properties on the thread that scheduled it.
        timeout.Token.Register(() =>
        {
            // A timeout that has been replaced or removed is stale and must not touch the model.
            if (!_functionErrorTipTimeouts.TryGetValue(type, out var currentTimeout) ||
                !ReferenceEquals(currentTimeout, timeout))
            {
                return;
            }

            _functionErrorTipTimeouts.Remove(type);
            timeout.Dispose();
            // The tip is cleared only if the same model is still registered and still shows the
            // exact text this timeout was created for.
            if (FunctionLookup.TryGetValue(type, out var currentModel) &&
                ReferenceEquals(currentModel, model) &&
                string.Equals(model.ErrorTipText, errorText, StringComparison.Ordinal))
            {
                model.ErrorTipText = string.Empty;
                // ShowFunctionButtonErrorTip overwrote Description with the tip, so the default
                // text is put back here.
                model.Description = model.DefaultDescription;
            }
        }, useSynchronizationContext: true);
    }

    private async Task ApplyLoginStateAsync(LoginInfo info, string source)
    {
        // A logged-in update is copied with `with { }` so the caller's object is not changed. Its
        // missing fields are then filled from the values already applied. The placeholder nickname
        // is never copied back. Example: an update with only IsLoggedIn=true keeps the earlier
        // UserId and AvatarUrl, so it can match the last fingerprint and be skipped.
        if (info.IsLoggedIn)
        {
            info = info with { };
            info.Nickname ??= UserNickname == Strings.Account_NotLoggedIn ? null : UserNickname;
            info.UserId ??= _appliedAvatarUserId;
            info.AvatarUrl ??= _appliedAvatarUrl;
        }

        var fingerprint = BuildLoginStateFingerprint(info);
        if (string.Equals(_lastAppliedLoginStateFingerprint, fingerprint, StringComparison.Ordinal))
        {
            _log.Info($"LoginState: skip duplicate source={source}, loggedIn={info.IsLoggedIn}");
            return;
        }

        _lastAppliedLoginStateFingerprint = fingerprint;
        // The avatar version is captured so a load finishing after a newer call can detect that it
        // is stale.
        Interlocked.Increment(ref _loginStateVersion);
        var avatarVersion = Interlocked.Increment(ref _avatarLoadVersion);
        // Any avatar load still running for the previous state is cancelled before state changes.
        _avatarLoadCts?.Cancel();
        _avatarLoadCts?.Dispose();
        _avatarLoadCts = null;

        var previousUserId = _appliedAvatarUserId;
        var previousAvatarUrl = _appliedAvatarUrl;

        IsLoggedIn = info.IsLoggedIn;
        UserNickname = info.IsLoggedIn ? info.Nickname ?? info.UserId ?? Strings.Account_NotLoggedIn : Strings.Account_NotLoggedIn;
        UserId = info.IsLoggedIn ? info.UserId : null;
        _appliedAvatarUserId = info.IsLoggedIn ? info.UserId : null;
        _appliedAvatarUrl = info.IsLoggedIn ? info.AvatarUrl : null;

        // Same user, same URL and an avatar already shown means the current image is kept and no
        // reload happens.
        var samePrincipal = info.IsLoggedIn
            && string.Equals(previousUserId, info.UserId, StringComparison.Ordinal)
            && string.Equals(previousAvatarUrl, info.AvatarUrl, StringComparison.Ordinal)
            && UserAvatar is not null;
        if (!samePrincipal)
        {
            UserAvatar = null;
        }

        // No load starts when logged out, when the URL is blank, or when the existing avatar is
        // reused.
        if (!info.IsLoggedIn || string.IsNullOrWhiteSpace(info.AvatarUrl) || samePrincipal)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _avatarLoadCts = cts;
        _log.Info($"LoginState: avatar load started source={source}");
        var avatar = await UserAvatarLoader.LoadAsync(info.AvatarUrl, cts.Token);
        // After the await, the result is dropped if this load was cancelled or another call has
        // since bumped the version.
        if (cts.IsCancellationRequested || avatarVersion != Interlocked.Read(ref _avatarLoadVersion))
        {
            _log.Info($"LoginState: avatar load ignored source={source}, cancelledOrStale=true");
            return;
        }

        UserAvatar = avatar;
        _log.Info($"LoginState: avatar load completed source={source}, success={avatar is not null}");
        // The field is cleared only if it still holds this load's source; a newer call would
        // already have replaced and disposed it.
        if (ReferenceEquals(_avatarLoadCts, cts))
        {
            _avatarLoadCts = null;
            cts.Dispose();
        }
    }

    private IAsyncRelayCommand? elteriaAppCommand;
    private IRelayCommand? personalKnowledgeBaseCommand;
    private IAsyncRelayCommand? bratelixAISearchCommand;
    private IRelayCommand? aiXXCommand;
    private IAsyncRelayCommand? pcCleanerCommand;
    private IAsyncRelayCommand? systemAccelerateCommand;
    private IAsyncRelayCommand? eyeProtectionCommand;
    private IRelayCommand? openDeviceCenterCommand;
    private IRelayCommand<DeviceModel>? devicePanelClickCommand;

    public ObservableCollection<DeviceCenterStatusTip> DeviceCenterStatusTips => _deviceCenterStatusTips;

    /// <summary>
    /// Coalesces refreshes: while one is running, callers get the same task. The lock makes the
    /// check-and-start atomic, and a finished task lets the next call start a new refresh.
    /// </summary>
    public Task RefreshDeviceCenterStatusAsync()
    {
        lock (_deviceCenterStatusRefreshSync)
        {
            if (_deviceCenterStatusRefreshTask is { IsCompleted: false } running)
            {
                return running;
            }

            return _deviceCenterStatusRefreshTask = RefreshDeviceCenterStatusCoreAsync();
        }
    }

    /// <summary>
    /// Each of these entries passes an action-service method that reports whether the target opened
    /// to RunEntryActionAsync.
    /// </summary>
    private Task ElteriaApp() => RunEntryActionAsync(FunctionType.ElteriaApp, _actionService.OpenElteriaAsync);

    private Task BratelixAISearch() => RunEntryActionAsync(FunctionType.BratelixAISearch, _actionService.OpenBratelixAISearchAsync);

    private Task PcCleaner() => RunEntryActionAsync(FunctionType.PcCleaner, _actionService.OpenPcCleanerAsync);

    private Task SystemAccelerate() => RunEntryActionAsync(FunctionType.SystemAccelerate, _actionService.OpenSystemAccelerateAsync);

    // Neither entry has a program behind it in this product: the button only says so.
    private void PersonalKnowledgeBase() => ShowFunctionButtonErrorTip(FunctionType.PersonalKnowledgeBase, Strings.ControlCenter_OpenFailed);

    private void AiXX() => ShowFunctionButtonErrorTip(FunctionType.AiXX, Strings.ControlCenter_OpenFailed);

    // Dynamic models set their eye protection on its page; every other model switches it here.
    private async Task EyeProtection()
    {
        if (HasEyeProtectionSubPage)
        {
            OpenEyeProtectionRequested?.Invoke();
            return;
        }

        // Clicks are dropped while a toggle is pending; the flag is reset in finally on every
        // path.
        if (_isEyeProtectionBusy)
        {
            return;
        }

        _isEyeProtectionBusy = true;
        // The old state is read before SetFunctionButtonOpening, because that call sets Opened to
        // false.
        var oldOpened = IsFunctionButtonOpened(FunctionType.EyeProtection);
        try
        {
            SetFunctionButtonOpening(FunctionType.EyeProtection);
            // The opposite of the old state is requested.
            var result = await _eyeProtectionService.SetBasicStateAsync(!oldOpened);
            if (!result.Success)
            {
                RestoreEyeProtectionState(oldOpened);
                ShowFunctionButtonErrorTip(FunctionType.EyeProtection, Strings.ControlCenter_FunctionDisabledTip);
                _log.Warn($"EyeProtection set failed: {AppLog.MaskMessage(result.Error ?? string.Empty)}");
                return;
            }

            // The service's reported state wins; if it reports none, the requested state is
            // assumed.
            ApplyEyeProtectionState(result.IsEnabled ?? !oldOpened);
        }
        catch (Exception ex)
        {
            // A thrown exception is handled like a failed result: state restored and error tip
            // shown.
            RestoreEyeProtectionState(oldOpened);
            ShowFunctionButtonErrorTip(FunctionType.EyeProtection, Strings.ControlCenter_FunctionDisabledTip);
            _log.Error($"EyeProtection toggle failed: {AppLog.MaskMessage(ex.Message)}", ex);
        }
        finally
        {
            _isEyeProtectionBusy = false;
        }
    }

    private void OpenDeviceCenter() => OpenDeviceCenterRequested?.Invoke();

    private void DevicePanelClick(DeviceModel? device)
    {
        // A null device is ignored.
        if (device is not null)
        {
            DevicePanelDetailRequested?.Invoke(device);
        }
    }

    /// <summary>
    /// The toolkit's source generator creates the command for this method from the attribute.
    /// </summary>
    [RelayCommand]
    private void KeyboardMouseShare() => OpenKeyboardMouseShareDeviceListRequested?.Invoke();

    /// <summary>
    /// Returns no result: a thrown action counts as not opened. Success hides the panel for this
    /// type; failure shows the open-failed tip.
    /// </summary>
    private async Task RunEntryActionAsync(FunctionType type, Func<Task<bool>> action)
    {
        bool opened;
        try
        {
            // ConfigureAwait(true) resumes on the captured context so the hide request or tip
            // update runs there.
            opened = await action().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"Entry action failed: type={type}");
            opened = false;
        }

        if (opened)
        {
            RequestHideControlCenter(type);
            return;
        }

        ShowFunctionButtonErrorTip(type, Strings.ControlCenter_OpenFailed);
    }

    private Task CloseMiracastAsync() =>
        CloseFunctionAsync(FunctionType.Miracast, MiracastRuntimeService.Instance.StopAsync);

    private Task CloseSmartShareDesktopAsync() =>
        CloseFunctionAsync(FunctionType.SmartShareDesktop, SmartShareService.Instance.CloseDesktopAsync);

    private Task CloseHotSpotShareAsync() =>
        CloseFunctionAsync(FunctionType.HotSpotShare, SmartShareService.Instance.DisconnectNetCollabAsync);

    // Asks the host to close the function on its remembered device; the host's state event then closes the button.
    private async Task CloseFunctionAsync(FunctionType type, Func<string, Task<bool>> close)
    {
        // With no remembered device there is nothing to close on the host, so the button is reset
        // directly.
        if (!_openedFunctionDeviceIds.TryGetValue(type, out var deviceId))
        {
            SetFunctionButtonClosed(type);
            return;
        }

        // On success the type stays marked closing and busy; neither is cleared in this method.
        _closingFunctionTypes.Add(type);
        SetFunctionButtonBusy(type, true);
        bool closed;
        try
        {
            closed = await close(deviceId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.Error($"Close function failed: type={type}, error={AppLog.MaskMessage(ex.Message)}", ex);
            closed = false;
        }

        // A failed or throwing close undoes the closing mark and busy state and shows the
        // disconnect-failed tip.
        if (!closed)
        {
            _closingFunctionTypes.Remove(type);
            SetFunctionButtonBusy(type, false);
            ShowFunctionButtonErrorTip(type, Strings.ControlCenter_DisconnectFailed);
        }
    }

    private void EnsureSmartShareConnected()
    {
        // Fire-and-forget: the local function catches and logs its own exceptions, so the
        // discarded task never faults unobserved.
        _ = ConnectSmartShareAsync();

        static async Task ConnectSmartShareAsync()
        {
            try
            {
                // ConfigureAwait(false) is used because nothing after the await touches UI state.
                await SmartShareService.Instance.ConnectAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn("EnsureSmartShareConnected failed: " + AppLog.MaskMessage(ex.Message));
            }
        }
    }

    /// <summary>
    /// Looks up a resource string in the current Strings culture, returning the fallback when the
    /// key yields null.
    /// </summary>
    private static string GetStringResource(string key, string fallback) =>
        Strings.ResourceManager.GetString(key, Strings.Culture) ?? fallback;

    private bool IsFunctionButtonOpened(FunctionType type) =>
        _functionLookup.TryGetValue(type, out var model) && model.Opened;

    private bool IsFunctionButtonOpening(FunctionType type) =>
        _functionLookup.TryGetValue(type, out var model) && model.Opening;

    /// <summary>
    /// The setters keep Opened and Opening exclusive: a button is either opened or opening, never
    /// both.
    /// </summary>
    private void SetFunctionButtonOpened(FunctionType type) => SetFunctionButtonState(type, opened: true, opening: false);

    private void SetFunctionButtonOpening(FunctionType type) => SetFunctionButtonState(type, opened: false, opening: true);

    /// <summary>
    /// Closing also forgets the remembered device, so a later close finds none and only resets the
    /// button.
    /// </summary>
    private void SetFunctionButtonClosed(FunctionType type)
    {
        _openedFunctionDeviceIds.Remove(type);
        SetFunctionButtonState(type, opened: false, opening: false);
    }

    /// <summary>
    /// Every state change also clears IsBusy; an unknown type is ignored.
    /// </summary>
    private void SetFunctionButtonState(FunctionType type, bool opened, bool opening)
    {
        if (_functionLookup.TryGetValue(type, out var model))
        {
            model.Opened = opened;
            model.Opening = opening;
            model.IsBusy = false;
        }
    }

    private void SetFunctionButtonBusy(FunctionType type, bool busy)
    {
        if (_functionLookup.TryGetValue(type, out var model))
        {
            model.IsBusy = busy;
        }
    }

    private void SetFunctionButtonEnable(FunctionType type, bool enable)
    {
        if (_functionLookup.TryGetValue(type, out var model))
        {
            model.Enable = enable;
        }
    }

    /// <summary>
    /// The tip replaces Description until the scheduled clear restores DefaultDescription.
    /// </summary>
    private void ShowFunctionButtonErrorTip(FunctionType type, string text)
    {
        if (!_functionLookup.TryGetValue(type, out var model))
        {
            return;
        }

        model.ErrorTipText = text;
        model.Description = text;
        ScheduleTemporaryFunctionErrorTipClear(model);
    }

    /// <summary>
    /// Blank ids are not stored, so CloseFunctionAsync for that type finds no device and only
    /// resets the button.
    /// </summary>
    private void RememberFunctionDevice(FunctionType type, string deviceId)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            _openedFunctionDeviceIds[type] = deviceId;
        }
    }

    /// <summary>
    /// Matches only when a device is remembered for the type and its id is equal under ordinal
    /// comparison.
    /// </summary>
    private bool IsRememberedFunctionDevice(FunctionType type, string deviceId) =>
        _openedFunctionDeviceIds.TryGetValue(type, out var remembered)
        && string.Equals(remembered, deviceId, StringComparison.Ordinal);

    /// <summary>
    /// A blank id never counts as cancelled, and removing one does nothing.
    /// </summary>
    private bool IsCancelledNetCollabDevice(string deviceId) =>
        !string.IsNullOrWhiteSpace(deviceId) && _cancelledNetCollabDevices.Contains(deviceId);

    private void RemoveCancelledNetCollabDevice(string deviceId)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            _cancelledNetCollabDevices.Remove(deviceId);
        }
    }
}
