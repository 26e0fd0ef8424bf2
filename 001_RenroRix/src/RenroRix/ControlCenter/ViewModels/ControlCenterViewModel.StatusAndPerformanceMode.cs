/*
 * Keeps two pieces of the control-center UI state up to date: the performance-mode picker (its
 * options, selected mode, and loading, availability and tip flags) and a list of device-center
 * status tips for power-save mode, interconnect power saving and a missing login. Performance-mode
 * state changes through explicit refreshes, user selections made with commands, and events from
 * the performance-mode service and SystemEvents. These subscriptions are made the first time the
 * state is accessed and hold the view model only through a weak reference. Event handlers re-post
 * themselves to the WPF dispatcher before touching state, and most await points are followed by a
 * _disposed check. Tips are rebuilt from scratch whenever the mode, the login state, the power
 * state or the interconnect power-saving flag changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Logging;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Notifications;
using RenroRix.Resources;
using RenroRix.WebView;

namespace RenroRix.ControlCenter.ViewModels;

public partial class ControlCenterViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Starts the feature-settings, performance-mode and login queries together. Only the
    /// power-saving step waits for the feature settings, because it reads the dictionary that those
    /// settings fill.
    /// </summary>
    private async Task RefreshDeviceCenterStatusCoreAsync()
    {
        var elapsed = Stopwatch.StartNew();
        _log.Debug("RefreshDeviceCenterStatusAsync: started");

        try
        {
            // 互联偏好和性能模式是轻量本地查询；登录态是关于弹窗专属状态。
            var featureTask = RefreshInterconnectFeatureSettingsAsync();
            Task performanceTask = RefreshPerformanceModeAsync();
            Task loginTask = RefreshLoginStateForDeviceCenterAsync();

            await featureTask.ConfigureAwait(true);
            // This step must start only after featureTask completes, because Resolve reads
            // _interconnectFeatureEnabledStates; starting it earlier would resolve from the
            // previous run's contents or an empty map.
            var premiumTask = RefreshInterconnectPowerSavingAsync();
            await Task.WhenAll(performanceTask, loginTask, premiumTask).ConfigureAwait(true);

            // The awaits above can finish after disposal, so the tip list is left untouched in
            // that case.
            if (!_disposed)
            {
                RebuildDeviceCenterStatusTips();
            }
        }
        finally
        {
            // The in-flight task reference is cleared under _deviceCenterStatusRefreshSync even
            // when a query throws, so the next status refresh request finds no task still
            // recorded.
            lock (_deviceCenterStatusRefreshSync)
            {
                _deviceCenterStatusRefreshTask = null;
            }

            _log.Info(
                $"RefreshDeviceCenterStatusAsync: completed, " +
                $"elapsed={elapsed.ElapsedMilliseconds}ms");
        }
    }

    /// <summary>
    /// 电源状态切换后重新构建提示行。
    /// </summary>
    private void NotifyDeviceCenterPowerStateChanged()
    {
        RebuildDeviceCenterStatusTips();
    }

    /// <summary>
    /// Can be raised off the UI thread. It re-posts itself to the dispatcher, so the _disposed
    /// check runs again when the posted call executes. With no Application.Current, it runs inline
    /// on the caller's thread.
    /// </summary>
    private void OnInterconnectPowerSavingChanged(bool enabled)
    {
        if (_disposed)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OnInterconnectPowerSavingChanged(enabled));
            return;
        }

        _isInterconnectPowerSavingEnabled = enabled;
        _log.Info($"OnInterconnectPowerSavingChanged: enabled={enabled}");
        RebuildDeviceCenterStatusTips();
    }

    /// <summary>
    /// Sets the flag before subscribing, so the handler on the view model's own PropertyChanged is
    /// attached only once. A second subscription would rebuild the tips twice for every change of
    /// CurrentPerformanceMode.
    /// </summary>
    private void EnsureDeviceCenterStatusInitialized()
    {
        if (_isDeviceCenterStatusInitialized)
        {
            return;
        }

        _isDeviceCenterStatusInitialized = true;
        PropertyChanged += OnDeviceCenterStatusSourcePropertyChanged;
        RebuildDeviceCenterStatusTips();
    }

    private void OnDeviceCenterStatusSourcePropertyChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        // Only a change of CurrentPerformanceMode affects the tips here; every other property
        // change is ignored.
        if (args.PropertyName == nameof(CurrentPerformanceMode))
        {
            RebuildDeviceCenterStatusTips();
        }
    }

    /// <summary>
    /// In mock mode, or when the service returns null, the map is emptied, so Resolve sees no
    /// features. Otherwise the map is replaced with settings.Features, and a repeated featureId
    /// keeps the last value through the indexer. The clear happens after the await, so the previous
    /// contents stay visible while the query runs.
    /// </summary>
    private async Task RefreshInterconnectFeatureSettingsAsync()
    {
        if (DeviceService.Instance.IsMockMode)
        {
            _interconnectFeatureEnabledStates.Clear();
            return;
        }

        var settings = await _interconnectFeatureSettingsService
            .GetSettingsAsync()
            .ConfigureAwait(true);
        if (settings is null)
        {
            _interconnectFeatureEnabledStates.Clear();
            return;
        }

        _interconnectFeatureEnabledStates.Clear();
        foreach (var (featureId, enabled) in settings.Features)
        {
            _interconnectFeatureEnabledStates[featureId] = enabled;
        }
    }

    private async Task RefreshLoginStateForDeviceCenterAsync()
    {
        try
        {
            // Failures are logged with a masked message and swallowed. This keeps the WhenAll in
            // the core refresh from faulting because of login, so the tips are still rebuilt.
            await RefreshLoginStateAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.Warn(
                "RefreshDeviceCenterStatusAsync: login query failed: " +
                AppLog.MaskMessage(ex.Message),
                ex);
        }
    }

    /// <summary>
    /// Runs synchronously even though it returns a Task. The result is a nullable bool, and the log
    /// prints "null" when Resolve could not decide.
    /// </summary>
    private Task RefreshInterconnectPowerSavingAsync()
    {
        _isInterconnectPowerSavingEnabled = InterconnectPowerSavingStateResolver.Resolve(
            _interconnectFeatureEnabledStates);
        _log.Info(
            $"RefreshInterconnectPowerSavingAsync: enabled={_isInterconnectPowerSavingEnabled?.ToString() ?? "null"}, " +
            "source=featureSettings");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Marshals to the UI thread, then rebuilds the list in a fixed order: power-save tip,
    /// interconnect tip, login tip. Example: on battery with LongBatteryLife active, interconnect
    /// saving true and not logged in, the list gets three tips; on AC power while logged in, it
    /// ends up empty.
    /// </summary>
    private void RebuildDeviceCenterStatusTips()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(RebuildDeviceCenterStatusTips);
            return;
        }

        if (_disposed)
        {
            return;
        }

        _deviceCenterStatusTips.Clear();

        // IsAcPowerConnected is false for an Unknown line status as well as Offline, so an unknown
        // power state counts as battery here.
        var onBatteryPower = !IsAcPowerConnected();

        if (onBatteryPower)
        {
            var shouldShowPowerSaveTip =
                CurrentPerformanceMode == PerformanceModeValue.LongBatteryLife;
            if (shouldShowPowerSaveTip)
            {
                _deviceCenterStatusTips.Add(new DeviceCenterStatusTip(
                    DeviceCenterStatusTipType.PowerSave,
                    Strings.DeviceCenter_PowerSaveTip,
                    Strings.DeviceCenter_Exit,
                    ExitPowerSaveCommand));
            }
        }

        // The comparison with true makes a null (unresolved) power-saving state behave as off.
        if (onBatteryPower && _isInterconnectPowerSavingEnabled == true)
        {
            _deviceCenterStatusTips.Add(new DeviceCenterStatusTip(
                DeviceCenterStatusTipType.InterconnectPowerSaving,
                Strings.DeviceCenter_EcoModeTip,
                Strings.Settings,
                InterconnectSettingsCommand));
        }

        if (!IsLoggedIn)
        {
            _deviceCenterStatusTips.Add(new DeviceCenterStatusTip(
                DeviceCenterStatusTipType.NotLoggedIn,
                Strings.DeviceCenter_NotLoginTip,
                Strings.DeviceCenter_GoLogin,
                AvatarClickCommand));
        }
    }

    /// <summary>
    /// Created on first use. Its can-execute state depends on _isExitingPowerSave, and
    /// ExitPowerSaveAsync raises NotifyCanExecuteChanged each time that flag flips.
    /// </summary>
    private IAsyncRelayCommand ExitPowerSaveCommand =>
        _exitPowerSaveCommand ??= new AsyncRelayCommand(
            ExitPowerSaveAsync,
            () => !_disposed && !_isExitingPowerSave);

    /// <summary>
    /// 打开互联 PC 设置里的“省电设置”，复用设备详情页已有导航意图。
    /// </summary>
    public IAsyncRelayCommand InterconnectSettingsCommand =>
        _openInterconnectSettingsCommand ??= new AsyncRelayCommand(
            OpenInterconnectSettingsAsync,
            () => !_disposed);

    /// <summary>
    /// Switches out of LongBatteryLife into a mode chosen by PerformanceModeMapping from the PC
    /// model and the modern-mode capability. If the mode has already changed, the tip is stale, so
    /// the method only rebuilds the tips.
    /// </summary>
    private async Task ExitPowerSaveAsync()
    {
        if (_disposed || _isExitingPowerSave)
        {
            return;
        }

        if (CurrentPerformanceMode != PerformanceModeValue.LongBatteryLife)
        {
            RebuildDeviceCenterStatusTips();
            return;
        }

        _isExitingPowerSave = true;
        _exitPowerSaveCommand?.NotifyCanExecuteChanged();

        var previousMode = CurrentPerformanceMode;
        var targetMode = PerformanceModeMapping.GetPowerSaveExitMode(
            _performanceModePcModel,
            _supportsLongBatteryLifeAndIntelligent);
        // The first-power-save notification is closed before the switch request, whatever its
        // result.
        FirstPowerSaveNotificationService.Close();

        try
        {
            var result = await _performanceModeService
                .SetModeAsync(targetMode)
                .ConfigureAwait(true);

            if (_disposed)
            {
                return;
            }

            // Success needs both Succeeded and a ConfirmedMode. A success without a confirmed mode
            // takes the rollback branch and restores previousMode.
            if (result.Succeeded && result.ConfirmedMode is { } confirmedMode)
            {
                CurrentPerformanceMode = confirmedMode;
                ApplyPerformanceModeSelection(result.ConfirmedMode);
                IsPerformanceModeAvailable = true;
                PerformanceModeTip = null;
                _log.Info($"ExitPowerSaveAsync: switched to {confirmedMode}");
            }
            else
            {
                CurrentPerformanceMode = previousMode;
                ApplyPerformanceModeSelection(previousMode);
                // Only ServiceUnavailable gets its own message here; every other failure,
                // including DecepticonUnavailable, shows the generic switch-failed text.
                PerformanceModeTip = result.Failure == PerformanceModeSetFailure.ServiceUnavailable
                    ? Strings.PerformanceMode_ServiceUnavailable
                    : Strings.PerformanceMode_SwitchFailed;
                _log.Warn(
                    $"ExitPowerSaveAsync: failed, requested={targetMode}, " +
                    $"failure={result.Failure}");
            }
        }
        catch (Exception ex)
        {
            // The mode and selection are rolled back even after disposal; the tip and the log
            // entry are written only while the view model is alive.
            CurrentPerformanceMode = previousMode;
            ApplyPerformanceModeSelection(previousMode);
            if (!_disposed)
            {
                PerformanceModeTip = Strings.PerformanceMode_SwitchFailed;
                _log.Error(ex, $"ExitPowerSaveAsync: failed, requested={targetMode}");
            }
        }
        finally
        {
            // Clears the busy flag, re-enables the command and refreshes the tips. A successful
            // exit leaves battery power-save mode, so the tip drops out.
            if (!_disposed)
            {
                _isExitingPowerSave = false;
                _exitPowerSaveCommand?.NotifyCanExecuteChanged();
                RebuildDeviceCenterStatusTips();
            }
        }
    }

    /// <summary>
    /// 异步打开互联 PC 设置对应的 WebView 子页面，统一走单一 WebView 宿主的导航栈。
    /// </summary>
    private Task OpenInterconnectSettingsAsync()
    {
        return OpenInterconnectSettingsAsync(WebIntent.InterconnectSettings);
    }

    private async Task OpenInterconnectSettingsAsync(WebIntent intent)
    {
        _log.Info($"Opening interconnect settings: intent={intent}");

        // When Application.Current is not an App, the && short-circuits: opened is false and no
        // navigation is tried. A failure is only logged, never thrown.
        var opened = System.Windows.Application.Current is App app
            && await app.OpenMainWindowIntentAsync(
                    intent,
                    default)
                .ConfigureAwait(true);
        if (!opened)
        {
            _log.Warn($"Interconnect settings navigation failed: intent={intent}");
        }
    }

    /// <summary>
    /// The first read, typically from a binding, builds the options and subscribes to the mode, AC
    /// and system power events.
    /// </summary>
    public ObservableCollection<PerformanceModeOption> PerformanceModeOptions
    {
        get
        {
            EnsurePerformanceModeInitialized();
            return _performanceModeOptions;
        }
    }

    /// <summary>
    /// Because this raises PropertyChanged, a change also rebuilds the status tips once
    /// EnsureDeviceCenterStatusInitialized has hooked the handler.
    /// </summary>
    public PerformanceModeValue? CurrentPerformanceMode
    {
        get => _currentPerformanceMode;
        private set => SetProperty(ref _currentPerformanceMode, value);
    }

    public bool IsPerformanceModeLoading
    {
        get => _isPerformanceModeLoading;
        private set
        {
            // CanSelectPerformanceMode and the select command are notified only when the loading
            // value actually changes.
            if (SetProperty(ref _isPerformanceModeLoading, value))
            {
                NotifyPerformanceModeAvailabilityChanged();
            }
        }
    }

    /// <summary>
    /// Raises no availability notification. It acts as a guard: refreshes, selections and
    /// ModeChanged events are ignored while it is true.
    /// </summary>
    public bool IsPerformanceModeSwitching
    {
        get => _isPerformanceModeSwitching;
        private set => SetProperty(ref _isPerformanceModeSwitching, value);
    }

    public bool IsPerformanceModeAvailable
    {
        get => _isPerformanceModeAvailable;
        private set
        {
            // CanSelectPerformanceMode has no backing field, so it is notified from here and from
            // the loading setter whenever one of its inputs changes.
            if (SetProperty(ref _isPerformanceModeAvailable, value))
            {
                NotifyPerformanceModeAvailabilityChanged();
            }
        }
    }

    public string? PerformanceModeTip
    {
        get => _performanceModeTip;
        private set => SetProperty(ref _performanceModeTip, value);
    }

    public bool CanSelectPerformanceMode =>
        IsPerformanceModeAvailable && !IsPerformanceModeLoading;

    /// <summary>
    /// Can-execute checks only for a non-null option. Concurrent executions are allowed, so clicks
    /// made during a switch reach SelectPerformanceModeAsync, which rejects them through its own
    /// guards.
    /// </summary>
    public IAsyncRelayCommand<PerformanceModeOption?> SelectPerformanceModeCommand =>
        _selectPerformanceModeCommand ??= new AsyncRelayCommand<PerformanceModeOption?>(
            SelectPerformanceModeAsync,
            option => option is not null,
            AsyncRelayCommandOptions.AllowConcurrentExecutions);

    /// <summary>
    /// Runs in three stages: read the current mode, then the modern-mode capability, then (when
    /// required and on AC power) the rated-adapter state. The options are rebuilt after each stage
    /// that changes an input of GetVisibleModes. Calls made while a refresh or a switch is running
    /// are dropped rather than queued.
    /// </summary>
    public async Task RefreshPerformanceModeAsync()
    {
        EnsurePerformanceModeInitialized();

        if (_disposed ||
            _isPerformanceModeRefreshing ||
            IsPerformanceModeSwitching)
        {
            return;
        }

        _isPerformanceModeRefreshing = true;
        // When a mode is already shown and available, the refresh runs quietly in the background.
        // Otherwise the loading state is shown and any old tip is cleared.
        var hasRenderableState = CurrentPerformanceMode.HasValue && IsPerformanceModeAvailable;
        if (!hasRenderableState)
        {
            IsPerformanceModeLoading = true;
            PerformanceModeTip = null;
        }

        var totalElapsed = Stopwatch.StartNew();
        var currentModeApplied = false;

        try
        {
            var mode = await _performanceModeService
                .GetCurrentModeAsync()
                .ConfigureAwait(true);

            if (_disposed)
            {
                return;
            }

            // A null mode counts as a failed refresh, just like an exception before the mode is
            // applied.
            if (mode is null)
            {
                ApplyPerformanceModeRefreshFailure(hasRenderableState);
                _log.Warn(
                    $"RefreshPerformanceModeAsync: current mode unavailable, " +
                    $"consecutiveFailures={_performanceModeConsecutiveRefreshFailures}, " +
                    $"elapsed={totalElapsed.ElapsedMilliseconds}ms");
                return;
            }

            // This value is only used in the log line below; the options rebuild reads the power
            // state again itself.
            var isAcConnected = IsAcPowerConnected();
            CurrentPerformanceMode = mode;
            RebuildPerformanceModeOptions();
            ApplyPerformanceModeSelection(mode);
            IsPerformanceModeAvailable = true;
            IsPerformanceModeLoading = false;
            // Once set, a later exception from the capability or adapter queries does not count as
            // a refresh failure and does not mark the picker unavailable.
            currentModeApplied = true;
            _performanceModeConsecutiveRefreshFailures = 0;
            _log.Info(
                $"RefreshPerformanceModeAsync: current mode applied, mode={mode}, " +
                $"model={_performanceModePcModel ?? "unknown"}, " +
                $"supportsModern={_supportsLongBatteryLifeAndIntelligent}, " +
                $"ac={isAcConnected}, ratedAdapter=unknown, " +
                $"visibleModes={GetVisiblePerformanceModesLogValue()}, " +
                $"elapsed={totalElapsed.ElapsedMilliseconds}ms");

            var modernSupport = await _performanceModeService
                .GetModernModesSupportAsync()
                .ConfigureAwait(true);
            if (_disposed)
            {
                return;
            }

            // A null capability leaves both the previous capability value and the authoritative
            // flag as they were.
            if (modernSupport is not null)
            {
                _supportsLongBatteryLifeAndIntelligent = modernSupport.Value;
                _hasAuthoritativePerformanceModeCapability = true;
                RebuildPerformanceModeOptions();
                ApplyPerformanceModeSelection(CurrentPerformanceMode);
            }

            var requiresAdapterQuery = PerformanceModeMapping.RequiresRatedPowerAdapter(
                _performanceModePcModel,
                _supportsLongBatteryLifeAndIntelligent);
            var isAcPowerConnected = IsAcPowerConnected();
            // The adapter is queried only when the mapping needs it and AC power is present.
            // Otherwise it is reset to null, which the logs report as unknown.
            if (requiresAdapterQuery && isAcPowerConnected)
            {
                var ratedPowerAdapter = await _performanceModeService
                    .GetRatedPowerAdapterAsync()
                    .ConfigureAwait(true);
                if (_disposed)
                {
                    return;
                }

                // AC power is checked again after the await, because the charger may be unplugged
                // during the query; in that case the answer is discarded.
                _isRatedPowerAdapter = IsAcPowerConnected() ? ratedPowerAdapter : null;
                RebuildPerformanceModeOptions();
                ApplyPerformanceModeSelection(CurrentPerformanceMode);
            }
            else
            {
                _isRatedPowerAdapter = null;
            }

            _log.Info(
                $"RefreshPerformanceModeAsync: completed, mode={CurrentPerformanceMode}, " +
                $"model={_performanceModePcModel ?? "unknown"}, " +
                $"supportsModern={_supportsLongBatteryLifeAndIntelligent}, " +
                $"capabilityAuthoritative={_hasAuthoritativePerformanceModeCapability}, " +
                $"ac={IsAcPowerConnected()}, " +
                $"ratedAdapter={_isRatedPowerAdapter?.ToString() ?? "unknown"}, " +
                $"visibleModes={GetVisiblePerformanceModesLogValue()}, " +
                $"elapsed={totalElapsed.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            if (!_disposed)
            {
                if (!currentModeApplied)
                {
                    ApplyPerformanceModeRefreshFailure(hasRenderableState);
                }
                _log.Error(
                    ex,
                    $"RefreshPerformanceModeAsync: failed, " +
                    $"currentModeApplied={currentModeApplied}, " +
                    $"consecutiveFailures={_performanceModeConsecutiveRefreshFailures}, " +
                    $"elapsed={totalElapsed.ElapsedMilliseconds}ms");
            }
        }
        finally
        {
            // The refreshing flag is cleared even after disposal, while loading is left alone
            // then.
            if (!_disposed)
            {
                IsPerformanceModeLoading = false;
            }
            _isPerformanceModeRefreshing = false;
        }
    }

    /// <summary>
    /// The counter goes up before the policy is asked, so the first failure is passed in as 1. It
    /// is reset to 0 only by an applied refresh or a ModeChanged event. When the policy declines to
    /// keep the old state, the picker is marked unavailable with the service-unavailable tip.
    /// </summary>
    private void ApplyPerformanceModeRefreshFailure(bool hasRenderableState)
    {
        _performanceModeConsecutiveRefreshFailures++;
        if (PerformanceModeRefreshPolicy.ShouldKeepPreviousOnFailure(
                hasRenderableState,
                _performanceModeConsecutiveRefreshFailures))
        {
            return;
        }

        IsPerformanceModeAvailable = false;
        PerformanceModeTip = Strings.PerformanceMode_ServiceUnavailable;
    }

    private async Task SelectPerformanceModeAsync(PerformanceModeOption? option)
    {
        if (option is null || !CanSelectPerformanceMode || IsPerformanceModeSwitching)
        {
            return;
        }

        var previousMode = CurrentPerformanceMode;
        // Picking the mode that is already active sends no request. It only re-applies the
        // selection flags, which undoes any visual toggle on the clicked option, and closes the
        // notification.
        if (previousMode == option.Value)
        {
            FirstPowerSaveNotificationService.Close();
            ApplyPerformanceModeSelection(previousMode);
            return;
        }

        if (option.Value == PerformanceModeValue.LongBatteryLife)
        {
            var shouldPromptFirstPowerSave = await _performanceModeService
                .GetFirstPowerSaveAsync()
                .ConfigureAwait(true);
            if (_disposed)
            {
                return;
            }

            // Only an explicit true leads to a prompt: the selection snaps back to previousMode
            // and the switch is left to the prompt flow. A null or false answer continues with the
            // switch directly.
            if (shouldPromptFirstPowerSave == true)
            {
                ApplyPerformanceModeSelection(previousMode);
                FirstPowerSaveNotificationService.RequestPrompt(
                    FirstPowerSavePromptSource.PendingModeChange,
                    previousMode!.Value,
                    isFirstPowerSave: true);
                return;
            }
        }

        // The target option is shown as selected right away, before the service confirms; both
        // failure paths below restore previousMode.
        IsPerformanceModeSwitching = true;
        PerformanceModeTip = null;
        ApplyPerformanceModeSelection(option.Value);
        FirstPowerSaveNotificationService.Close();

        try
        {
            var result = await _performanceModeService
                .SetModeAsync(option.Value)
                .ConfigureAwait(true);

            if (_disposed)
            {
                return;
            }

            if (result.Succeeded && result.ConfirmedMode is not null)
            {
                CurrentPerformanceMode = result.ConfirmedMode.Value;
                ApplyPerformanceModeSelection(result.ConfirmedMode);
                IsPerformanceModeAvailable = true;
                _log.Info($"SelectPerformanceModeAsync: switched to {result.ConfirmedMode}");
            }
            else
            {
                CurrentPerformanceMode = previousMode;
                ApplyPerformanceModeSelection(previousMode);
                // Maps each failure to its message. ServiceUnavailable and DecepticonUnavailable
                // have their own strings, and any other value falls back to the generic
                // switch-failed text.
                PerformanceModeTip = result.Failure switch
                {
                    PerformanceModeSetFailure.ServiceUnavailable =>
                        Strings.PerformanceMode_ServiceUnavailable,
                    PerformanceModeSetFailure.DecepticonUnavailable =>
                        Strings.PerformanceMode_DecepticonUnavailable,
                    _ => Strings.PerformanceMode_SwitchFailed
                };
                _log.Warn(
                    $"SelectPerformanceModeAsync: failed, requested={option.Value}, " +
                    $"failure={result.Failure}");
            }
        }
        catch (Exception ex)
        {
            CurrentPerformanceMode = previousMode;
            ApplyPerformanceModeSelection(previousMode);
            if (!_disposed)
            {
                PerformanceModeTip = Strings.PerformanceMode_SwitchFailed;
                _log.Error(ex, $"SelectPerformanceModeAsync: failed, requested={option.Value}");
            }
        }
        finally
        {
            if (!_disposed)
            {
                IsPerformanceModeSwitching = false;
            }
        }
    }

    /// <summary>
    /// Runs once. The handlers capture only a WeakReference, so the service and the static
    /// SystemEvents cannot keep the view model alive through them. The delegates are stored in
    /// fields so DisposePerformanceMode can remove exactly these instances.
    /// </summary>
    private void EnsurePerformanceModeInitialized()
    {
        if (_isPerformanceModeInitialized)
        {
            return;
        }

        _isPerformanceModeInitialized = true;
        RebuildPerformanceModeOptions();

        var weakSelf = new WeakReference<ControlCenterViewModel>(this);
        _performanceModeChangedHandler = mode =>
        {
            if (weakSelf.TryGetTarget(out var viewModel))
            {
                viewModel.OnPerformanceModeChanged(mode);
            }
        };
        _acPowerChangedHandler = isConnected =>
        {
            if (weakSelf.TryGetTarget(out var viewModel))
            {
                viewModel.OnAcPowerChanged(isConnected);
            }
        };
        _powerModeChangedHandler = (_, args) =>
        {
            if (weakSelf.TryGetTarget(out var viewModel))
            {
                viewModel.OnSystemPowerModeChanged(args);
            }
        };

        _performanceModeService.ModeChanged += _performanceModeChangedHandler;
        _performanceModeService.AcPowerChanged += _acPowerChangedHandler;
        SystemEvents.PowerModeChanged += _powerModeChangedHandler;
    }

    /// <summary>
    /// Each handler is removed and its field set to null, so a repeated call does nothing.
    /// _isPerformanceModeInitialized is not reset, so later accesses do not subscribe again.
    /// </summary>
    private void DisposePerformanceMode()
    {
        if (_performanceModeChangedHandler is not null)
        {
            _performanceModeService.ModeChanged -= _performanceModeChangedHandler;
            _performanceModeChangedHandler = null;
        }

        if (_acPowerChangedHandler is not null)
        {
            _performanceModeService.AcPowerChanged -= _acPowerChangedHandler;
            _acPowerChangedHandler = null;
        }

        if (_powerModeChangedHandler is not null)
        {
            SystemEvents.PowerModeChanged -= _powerModeChangedHandler;
            _powerModeChangedHandler = null;
        }
    }

    private void OnPerformanceModeChanged(PerformanceModeValue mode)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OnPerformanceModeChanged(mode));
            return;
        }

        // Events that arrive during a user-started switch are ignored, so the confirmed or
        // rolled-back result of that switch decides the final mode.
        if (_disposed || IsPerformanceModeSwitching)
        {
            return;
        }

        // The options are rebuilt before the mode is set, so the selection is applied to the
        // current option set; the failure counter resets because the service evidently responded.
        RebuildPerformanceModeOptions();
        CurrentPerformanceMode = mode;
        ApplyPerformanceModeSelection(mode);
        IsPerformanceModeAvailable = true;
        PerformanceModeTip = null;
        _performanceModeConsecutiveRefreshFailures = 0;
        _log.Info($"OnPerformanceModeChanged: mode={mode}");
    }

    private void OnAcPowerChanged(bool isConnected)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OnAcPowerChanged(isConnected));
            return;
        }

        if (_disposed)
        {
            return;
        }

        _log.Info($"OnAcPowerChanged: ac={isConnected}, refreshing adapter capability");
        // A change in AC power can change the visible modes and the adapter check, so a full
        // refresh is started and its task discarded; overlapping calls are dropped by the
        // refreshing guard.
        _ = RefreshPerformanceModeAsync();
    }

    private void OnSystemPowerModeChanged(PowerModeChangedEventArgs args)
    {
        // Only StatusChange and Resume are handled; Suspend and any other mode return immediately.
        if (args.Mode is not (PowerModes.StatusChange or PowerModes.Resume))
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Nothing is queued to a dispatcher that is missing or shutting down. Unlike the other
        // handlers, this one always posts, even when already on the UI thread.
        if (dispatcher is null ||
            dispatcher.HasShutdownStarted ||
            dispatcher.HasShutdownFinished)
        {
            return;
        }

        var unused = dispatcher.BeginInvoke(() =>
        {
            if (_disposed)
            {
                return;
            }

            // Rebuilds the options and tips right away from the new power state, then starts a
            // full device-center status refresh.
            RebuildPerformanceModeOptions();
            ApplyPerformanceModeSelection(CurrentPerformanceMode);
            NotifyDeviceCenterPowerStateChanged();
            _ = RefreshDeviceCenterStatusAsync();
        });
    }

    private void RebuildPerformanceModeOptions()
    {
        // The visible set depends on the PC model, the modern-mode capability, AC power and the
        // rated-adapter result, so every change to these inputs is followed by a call to this
        // method.
        var visibleModes = PerformanceModeMapping.GetVisibleModes(
            _performanceModePcModel,
            _supportsLongBatteryLifeAndIntelligent,
            IsAcPowerConnected(),
            _isRatedPowerAdapter);

        // The collection is replaced only when the visible modes differ, so existing option
        // instances and their bindings survive a rebuild with no changes. The selection is
        // re-applied either way.
        if (!PerformanceModeOptionsDiff.MatchesVisibleModes(_performanceModeOptions, visibleModes))
        {
            _performanceModeOptions.Clear();
            foreach (var mode in visibleModes)
            {
                _performanceModeOptions.Add(new PerformanceModeOption(
                    mode,
                    GetPerformanceModeDisplayName(mode)));
            }
        }

        ApplyPerformanceModeSelection(CurrentPerformanceMode);
    }

    private void ApplyPerformanceModeSelection(PerformanceModeValue? selectedMode)
    {
        foreach (var option in _performanceModeOptions)
        {
            // A null selection clears the selected state of every option.
            option.ApplySelected(selectedMode.HasValue && option.Value == selectedMode.Value);
        }
    }

    private void NotifyPerformanceModeAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanSelectPerformanceMode));
        _selectPerformanceModeCommand?.NotifyCanExecuteChanged();
    }

    private static bool IsAcPowerConnected()
    {
        // Reads the Windows Forms power status; Offline and Unknown both return false.
        return System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus
            == System.Windows.Forms.PowerLineStatus.Online;
    }

    private string GetVisiblePerformanceModesLogValue()
    {
        // Lists the enum names in option order, for example "[Balance,Speed]".
        return $"[{string.Join(",", _performanceModeOptions.Select(option => option.Value))}]";
    }

    private static string GetPerformanceModeDisplayName(PerformanceModeValue mode)
    {
        // A value with no mapped string falls back to its enum name.
        return mode switch
        {
            PerformanceModeValue.Silence => Strings.BatteryMode_Silence,
            PerformanceModeValue.Balance => Strings.BatteryMode_Balance,
            PerformanceModeValue.Speed => Strings.BatteryMode_Performance,
            PerformanceModeValue.Decepticon => Strings.BatteryMode_Decepticon,
            PerformanceModeValue.Intelligent => Strings.BatteryMode_Smart,
            PerformanceModeValue.LongBatteryLife => Strings.BatteryMode_PowerSave,
            _ => mode.ToString()
        };
    }


    /// <summary>
    /// Hook called after the generated IsLoggedIn setter changes the value. The first login change
    /// also attaches the tip handler on CurrentPerformanceMode, and every change adds or removes
    /// the not-logged-in tip.
    /// </summary>
    [SuppressMessage("Roslynator", "RCS1213:Remove unused member declaration.", Justification = "<Pending>")]
    partial void OnIsLoggedInChanged(bool value)
    {
        EnsureDeviceCenterStatusInitialized();
        RebuildDeviceCenterStatusTips();
    }
}
