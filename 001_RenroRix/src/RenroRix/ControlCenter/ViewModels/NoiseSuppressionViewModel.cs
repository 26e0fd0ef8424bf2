/*
 * Connects the control-center noise suppression panel to a noise suppression service: microphone
 * and speaker on/off switches, a list of microphone modes, and a voiceprint requirement on the
 * SmartTrack mode. Service events and refreshes can arrive on any thread, and RunOnUiThread routes
 * them to ApplyMicNoiseState, ApplySpeakerNoiseState and ApplyVoiceprintState. Those methods set
 * bound properties while _applyingServiceState is true, so the generated change hooks do not send
 * the value back to the service as a user toggle. User actions call the service, and on a false
 * result restore the state captured before the call and show one failure toast. Dispose cancels
 * pending voiceprint queries and removes the three event subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.MeetingAssistant;
using RenroRix.Notifications;
using RenroRix.Resources;

namespace RenroRix.ControlCenter.ViewModels;

public partial class NoiseSuppressionViewModel : ObservableObject, IDisposable
{
    private readonly INoiseSuppressionService _service;
    private readonly IVoiceprintStateService _voiceprintStateService;
    /// <summary>
    /// Cancelled by Dispose and passed to every voiceprint query, so queries still running after
    /// disposal end quietly instead of updating state.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Lock guarding _voiceprintRefreshTask, so concurrent callers of RefreshVoiceprintStateAsync
    /// share one query instead of starting several.
    /// </summary>
    private readonly object _voiceprintRefreshSync = new();
    private Task? _voiceprintRefreshTask;
    /// <summary>
    /// Last voiceprint state accepted by ApplyVoiceprintState; the two tip properties, the
    /// SmartTrack item flags and the checked marks in ApplyMicNoiseState all read it.
    /// </summary>
    private VoiceprintSampleState _voiceprintSampleState;
    /// <summary>
    /// Set while service state is pushed into bound properties; the generated change hooks and
    /// SelectMicMode check it to tell a service echo from user input.
    /// </summary>
    private bool _applyingServiceState;
    /// <summary>
    /// A toggle that arrives while another is still pending is dropped, not queued; the matching
    /// speaker flag works the same way.
    /// </summary>
    private bool _isMicToggleInFlight;
    private bool _isSpeakerToggleInFlight;
    private bool _disposed;
    /// <summary>
    /// Together with _appliedMicMode, this makes IsExternalMicConnected and MicNsSubtitle raise
    /// change notifications on the first apply and then only when the mode really changes.
    /// </summary>
    private bool _hasAppliedMicMode;
    private NsMicType _appliedMicMode;

    [ObservableProperty]
    private bool _micNsIsOn;

    [ObservableProperty]
    private bool _micItemListVisibility;

    [ObservableProperty]
    private bool _speakerNsIsOn;

    /// <summary>
    /// Static, so the icon is loaded once and shared by every instance and every mode item.
    /// </summary>
    private static ImageSource? _voiceprintTipIcon;

    public string PcModel => _service.PcModel;

    public bool IsNoiseReductionSupported =>
        DeviceModelConfig.IsNoiseReductionSupported(PcModel);

    public bool IsExternalMicConnected => NoiseSuppressionPresentationPolicy.IsExternalMicrophoneMode(_service.CurrentMicMode);

    public string MicNsSubtitle
    {
        get
        {
            // The policy picks between the longer subtitle and the shorter one from the switch
            // state and the current service mode. The subtitle is raised again whenever either of
            // those inputs changes.
            return NoiseSuppressionPresentationPolicy.ShouldUseExternalMicrophoneSubtitle(MicNsIsOn, _service.CurrentMicMode)
                ? "过滤环境音突出人声，对方听的更清楚。连接外设时不支持单人、多人降噪模式设置"
                : "过滤环境音突出人声，对方听的更清楚";
        }
    }

    /// <summary>
    /// The public path uses the shared RPC service instance when no service is given, and always
    /// creates a new VoiceprintStateService.
    /// </summary>
    public NoiseSuppressionViewModel(INoiseSuppressionService? service = null)
        : this(
            service ?? NoiseSuppressionRpcService.Instance,
            new VoiceprintStateService())
    {
    }

    internal NoiseSuppressionViewModel(INoiseSuppressionService service, IVoiceprintStateService voiceprintStateService)
    {
        _service = service;
        _voiceprintStateService = voiceprintStateService;

        _service.MicNoiseStateChanged += OnMicNoiseStateChanged;
        _service.SpeakerNoiseStateChanged += OnSpeakerNoiseStateChanged;
        // The recording service is a static singleton, so this subscription keeps the view model
        // reachable until Dispose removes it.
        VoiceprintRecordingService.Instance.VoiceprintStateChanged += OnVoiceprintStateChanged;
    }

    public ObservableCollection<NsMicItemModel> MicItemList { get; } = new();

    private static ImageSource VoiceprintTipIcon =>
        _voiceprintTipIcon ??= SvgIconConverter.LoadFromPath(
            SvgIconConverter.GetIconPath("NsVoiceprintTipIcon.svg", "Dark"));

    public ImageSource TipIconSource => VoiceprintTipIcon;

    public bool ShowVoiceprintRequiredTip => _voiceprintSampleState == VoiceprintSampleState.Missing;
    public bool ShowVoiceprintUnavailableTip => _voiceprintSampleState == VoiceprintSampleState.Unavailable;

    /// <summary>
    /// Rebuilds MicItemList only when the mode types differ in count or order. For example, a list
    /// of [Single, SmartTrack] against the same service list returns early and keeps the existing
    /// items with their IsDisabled and tip flags. A service list of [Single] clears the list and
    /// adds fresh items.
    /// </summary>
    private void EnsureMicModes()
    {
        var currentModes = _service.GetMicModes();
        if (MicItemList.Count == currentModes.Count &&
            MicItemList.Select(i => i.MicType).SequenceEqual(currentModes.Select(i => i.MicType)))
        {
            return;
        }

        MicItemList.Clear();
        var iconSource = VoiceprintTipIcon;
        foreach (var item in currentModes)
        {
            // Fills in the shared icon only where the service item has none of its own.
            item.TipIconSource ??= iconSource;
            MicItemList.Add(item);
        }
    }

    private void RefreshState()
    {
        ApplyMicNoiseState(_service.MicNsIsOn, _service.CurrentMicMode);
        ApplySpeakerNoiseState(_service.SpeakerNsIsOn);
    }

    [RelayCommand]
    private async Task SelectMicMode(NsMicItemModel? item)
    {
        // Ignores clicks on disabled items and clicks raised while service state is being applied.
        if (item == null || _applyingServiceState || item.IsDisabled)
        {
            return;
        }

        AppLog.Warn($"NoiseSuppression.SelectMicMode type={item.MicType}");

        // Choosing SmartTrack without a voiceprint opens enrollment instead of switching.
        // Afterwards the current service state is applied again, so the checked mark returns to
        // the mode that is actually active.
        if (item.MicType == NsMicType.SmartTrack &&
            !await HasSmartTrackVoiceprintAsync())
        {
            await VoiceprintRecordingService.Instance.ShowForSmartTrackEnrollmentAsync(_service.CurrentMicMode, true);
            ApplyMicNoiseState(_service.MicNsIsOn, _service.CurrentMicMode);
            return;
        }

        // Choosing the mode that is already active does nothing, even if the list shows another
        // mode checked.
        if (item.MicType == _service.CurrentMicMode)
        {
            return;
        }

        foreach (var it in MicItemList)
        {
            it.IsChecked = (it.MicType == item.MicType);
        }

        var previousMode = _service.CurrentMicMode;
        if (!await _service.SetMicModeAsync(item.MicType))
        {
            AppLog.Warn("SelectMicMode failed");
            ApplyMicNoiseState(_service.MicNsIsOn, previousMode);
            ShowNoiseSuppressionFailureTip();
        }
    }

    [RelayCommand]
    private Task OpenVoiceprintRecording()
    {
        // Enrollment can be opened only when the voiceprint is Missing or Unavailable; in the
        // Loading or Available state, or after disposal, this returns a completed task.
        if (_disposed ||
            (_voiceprintSampleState != VoiceprintSampleState.Missing &&
             _voiceprintSampleState != VoiceprintSampleState.Unavailable))
        {
            return Task.CompletedTask;
        }

        return VoiceprintRecordingService.Instance.ShowForSmartTrackEnrollmentAsync(_service.CurrentMicMode, false);
    }

    /// <summary>
    /// Records the query result as Available or Missing. Any other failure becomes Unavailable and
    /// returns false. Cancellation caused by disposal returns false without changing state.
    /// </summary>
    private async Task<bool> HasSmartTrackVoiceprintAsync()
    {
        try
        {
            var hasVoiceprint = await _service.HasVoiceprintAsync(_lifetimeCts.Token);
            ApplyVoiceprintState(hasVoiceprint
                ? VoiceprintSampleState.Available
                : VoiceprintSampleState.Missing);
            return hasVoiceprint;
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Warn("HasSmartTrackVoiceprint failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            ApplyVoiceprintState(VoiceprintSampleState.Unavailable);
            return false;
        }
    }

    public Task RefreshVoiceprintStateAsync()
    {
        // Does nothing until the mode list contains a SmartTrack item, so calling this before the
        // first settings refresh fills MicItemList has no effect.
        if (_disposed || FindSmartTrackItem() is null)
        {
            return Task.CompletedTask;
        }

        lock (_voiceprintRefreshSync)
        {
            // Coalescing: while a refresh is still running, every caller gets the same task.
            if (_voiceprintRefreshTask is null || _voiceprintRefreshTask.IsCompleted)
            {
                _voiceprintRefreshTask = RefreshVoiceprintStateCoreAsync();
            }

            return _voiceprintRefreshTask;
        }
    }

    private async Task RefreshVoiceprintStateCoreAsync()
    {
        // Loading is applied first on the calling thread, which disables the SmartTrack item until
        // the query ends. On cancellation the method returns without applying any further state.
        ApplyVoiceprintState(VoiceprintSampleState.Loading);
        VoiceprintSampleState state;
        try
        {
            state = await _voiceprintStateService.GetStateAsync(_lifetimeCts.Token);
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            AppLog.Warn("RefreshVoiceprintState failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            state = VoiceprintSampleState.Unavailable;
        }

        if (!_disposed)
        {
            // The state is applied on the UI thread because the code after the await may run on
            // another thread.
            RunOnUiThread(() => ApplyVoiceprintState(state));
        }
    }

    private void ApplyVoiceprintState(VoiceprintSampleState state)
    {
        // The policy may reject a state; a rejected state neither changes the stored value nor
        // touches the item.
        if (!NoiseSuppressionPresentationPolicy.ShouldApplyVoiceprintPresentation(state))
        {
            return;
        }

        var previousState = _voiceprintSampleState;
        _voiceprintSampleState = state;

        // Notifies only when membership in Missing flips. Missing→Loading raises the required tip,
        // Missing→Unavailable raises both tips, and Loading→Available raises neither.
        if ((previousState == VoiceprintSampleState.Missing) != (state == VoiceprintSampleState.Missing))
        {
            OnPropertyChanged(nameof(ShowVoiceprintRequiredTip));
        }

        if ((previousState == VoiceprintSampleState.Unavailable) != (state == VoiceprintSampleState.Unavailable))
        {
            OnPropertyChanged(nameof(ShowVoiceprintUnavailableTip));
        }

        var item = FindSmartTrackItem();
        if (item is null)
        {
            return;
        }

        // Loading disables the option without changing the user-facing text or fallback flow.
        var isAvailable = state == VoiceprintSampleState.Available;
        // Every state except Available disables the SmartTrack item.
        item.IsDisabled = !isAvailable;
        item.ShowVoiceprintRequiredTip = state == VoiceprintSampleState.Missing;
        item.ShowVoiceprintUnavailableTip = state == VoiceprintSampleState.Unavailable;
        item.Enabled = isAvailable && _service.CurrentMicMode == NsMicType.SmartTrack;
        // A Missing voiceprint while SmartTrack is active starts a switch to Single without
        // awaiting it, so a caller on the UI thread is not blocked.
        if (state == VoiceprintSampleState.Missing)
        {
            item.IsChecked = false;
            if (_service.CurrentMicMode == NsMicType.SmartTrack)
            {
                _ = FallbackFromSmartTrackAsync();
            }
        }
        else if (isAvailable)
        {
            // Loading and Unavailable leave IsChecked as it was.
            item.IsChecked = _service.CurrentMicMode == NsMicType.SmartTrack;
        }
    }

    private NsMicItemModel? FindSmartTrackItem()
    {
        return MicItemList.FirstOrDefault(item => item.MicType == NsMicType.SmartTrack);
    }

    /// <summary>
    /// Runs unawaited, so all failures are logged and swallowed here, and no failure toast is
    /// shown.
    /// </summary>
    private async Task FallbackFromSmartTrackAsync()
    {
        try
        {
            var switched = await _service.SetMicModeAsync(NsMicType.Single);
            if (!switched)
            {
                AppLog.Warn("Voiceprint missing: fallback from SmartTrack to Single failed");
                return;
            }

            AppLog.Info("Voiceprint missing: fell back from SmartTrack to Single");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Voiceprint missing: fallback from SmartTrack failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
        }
    }

    public Task RefreshMeetingAssistantSettingsAsync()
    {
        return RunRefreshCoreAsync();
    }

    /// <summary>
    /// After a successful service refresh, the mode list is rebuilt and the switch state applied
    /// again. The stored voiceprint state is also reapplied, because EnsureMicModes may have
    /// replaced the SmartTrack item and the new item would otherwise lack its disabled and tip
    /// flags. The four computed properties are raised because they read the service directly.
    /// </summary>
    private async Task RunRefreshCoreAsync()
    {
        try
        {
            if (!await _service.RefreshAsync())
            {
                AppLog.Warn("RefreshNoiseSuppression failed");
                return;
            }

            RunOnUiThread(() =>
            {
                EnsureMicModes();
                RefreshState();
                ApplyVoiceprintState(_voiceprintSampleState);
                OnPropertyChanged(nameof(PcModel));
                OnPropertyChanged(nameof(IsNoiseReductionSupported));
                OnPropertyChanged(nameof(IsExternalMicConnected));
                OnPropertyChanged(nameof(MicNsSubtitle));
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("RefreshNoiseSuppression failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
        }
    }

    partial void OnMicNsIsOnChanged(bool value)
    {
        // List visibility and the subtitle update for both user and service changes; only user
        // changes reach the service.
        MicItemListVisibility = ShouldShowMicModeList(value, _service.CurrentMicMode);
        OnPropertyChanged(nameof(MicNsSubtitle));
        if (!_applyingServiceState)
        {
            _ = ToggleMicrophoneNoiseAsync(value);
        }
    }

    partial void OnSpeakerNsIsOnChanged(bool value)
    {
        if (!_applyingServiceState)
        {
            _ = ToggleSpeakerNoiseAsync(value);
        }
    }

    private async Task ToggleMicrophoneNoiseAsync(bool value)
    {
        if (_isMicToggleInFlight) return;
        // The service state is captured before the call, so a failure restores the real previous
        // state instead of the value the UI already shows.
        var previousIsOn = _service.MicNsIsOn;
        var previousMode = _service.CurrentMicMode;
        _isMicToggleInFlight = true;
        try
        {
            if (!await _service.ToggleMicrophoneNoiseAsync(value))
            {
                AppLog.Warn("ToggleMicrophoneNoise failed");
                // ApplyMicNoiseState sets MicNsIsOn under _applyingServiceState, so this rollback
                // does not start another toggle.
                ApplyMicNoiseState(previousIsOn, previousMode);
                ShowNoiseSuppressionFailureTip();
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("ToggleMicrophoneNoise failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            ApplyMicNoiseState(previousIsOn, previousMode);
            ShowNoiseSuppressionFailureTip();
        }
        finally
        {
            _isMicToggleInFlight = false;
        }
    }

    private async Task ToggleSpeakerNoiseAsync(bool value)
    {
        if (_isSpeakerToggleInFlight) return;
        // Same pattern as the microphone toggle, without a mode to restore.
        var previousIsOn = _service.SpeakerNsIsOn;
        _isSpeakerToggleInFlight = true;
        try
        {
            if (!await _service.ToggleSpeakerNoiseAsync(value))
            {
                AppLog.Warn("ToggleSpeakerNoise failed");
                ApplySpeakerNoiseState(previousIsOn);
                ShowNoiseSuppressionFailureTip();
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("ToggleSpeakerNoise failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            ApplySpeakerNoiseState(previousIsOn);
            ShowNoiseSuppressionFailureTip();
        }
        finally
        {
            _isSpeakerToggleInFlight = false;
        }
    }

    /// <summary>
    /// The last failure toast shown. A new one is suppressed while it is still visible
    /// rather than stacking a second toast.
    /// </summary>
    private static NotificationItem? _failureTip;

    private static void ShowNoiseSuppressionFailureTip()
    {
        // _failureTip is static, so a toast still visible from any instance blocks a new one.
        var existingTip = _failureTip;
        if (existingTip is not null && NotificationService.Instance.IsVisible(existingTip))
        {
            return;
        }

        // Built-in fallback text is used when the resource lookup returns null.
        var title = Strings.ResourceManager.GetString("NoiseSuppression_SetFailedTitle", Strings.Culture)
            ?? "启动失败";
        var description = Strings.ResourceManager.GetString("NoiseSuppression_SetFailedContent", Strings.Culture)
            ?? "请开启麦克风阵列后重试";

        _failureTip = NotificationService.Instance.ShowToast(title, description, null, null, null, null, null, 5);
    }

    private void OnMicNoiseStateChanged(bool isOn, NsMicType mode)
    {
        // Modes are ensured before the state is applied, so a changed mode set is rebuilt first.
        // The voiceprint state is then applied again, so the SmartTrack flags win over what
        // ApplyMicNoiseState just set.
        RunOnUiThread(() =>
        {
            EnsureMicModes();
            ApplyMicNoiseState(isOn, mode);
            ApplyVoiceprintState(_voiceprintSampleState);
        });
    }

    private void ApplyMicNoiseState(bool isOn, NsMicType mode)
    {
        // The flag covers only the bound property writes, where the generated hooks would
        // otherwise call the service.
        _applyingServiceState = true;
        try
        {
            if (MicNsIsOn != isOn)
            {
                MicNsIsOn = isOn;
            }
            var showModeList = ShouldShowMicModeList(isOn, mode);
            if (MicItemListVisibility != showModeList)
            {
                MicItemListVisibility = showModeList;
            }
        }
        finally
        {
            _applyingServiceState = false;
        }

        foreach (var item in MicItemList)
        {
            var selected = item.MicType == mode;
            // Only the selected mode is enabled, and only if it is not disabled. The SmartTrack
            // item stays unchecked while the voiceprint is Missing, even when SmartTrack is the
            // active mode. For example, with mode SmartTrack and state Missing, IsChecked is false
            // and Enabled is false once ApplyVoiceprintState has set IsDisabled.
            item.Enabled = selected && !item.IsDisabled;
            item.IsChecked = item.MicType == NsMicType.SmartTrack &&
                             _voiceprintSampleState == VoiceprintSampleState.Missing
                ? false
                : selected;
        }

        if (!_hasAppliedMicMode || _appliedMicMode != mode)
        {
            _appliedMicMode = mode;
            _hasAppliedMicMode = true;
            OnPropertyChanged(nameof(IsExternalMicConnected));
            OnPropertyChanged(nameof(MicNsSubtitle));
        }
    }

    private void OnVoiceprintStateChanged(bool available)
    {
        if (_disposed)
        {
            return;
        }

        // The recording service reports only a yes/no result, so this path never produces Loading
        // or Unavailable.
        RunOnUiThread(() => ApplyVoiceprintState(available ? VoiceprintSampleState.Available : VoiceprintSampleState.Missing));
    }

    private void OnSpeakerNoiseStateChanged(bool isOn)
    {
        RunOnUiThread(() => ApplySpeakerNoiseState(isOn));
    }

    private void ApplySpeakerNoiseState(bool isOn)
    {
        _applyingServiceState = true;
        try
        {
            if (SpeakerNsIsOn != isOn)
            {
                SpeakerNsIsOn = isOn;
            }
        }
        finally
        {
            _applyingServiceState = false;
        }
    }

    private static void RunOnUiThread(Action action)
    {
        // With no Application (as in tests) or when already on the UI thread, the action runs
        // inline. Otherwise Invoke blocks the caller until the dispatcher has run it.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

    private static bool ShouldShowMicModeList(bool isOn, NsMicType mode)
    {
        return NoiseSuppressionPresentationPolicy.ShouldShowMicModeList(isOn, mode);
    }

    public void Dispose()
    {
        // Dispose can be called more than once; later calls return at once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancellation comes before the token source is disposed, so awaiting queries see the
        // cancellation and take their quiet exit paths.
        _lifetimeCts.Cancel();
        _service.MicNoiseStateChanged -= OnMicNoiseStateChanged;
        _service.SpeakerNoiseStateChanged -= OnSpeakerNoiseStateChanged;
        VoiceprintRecordingService.Instance.VoiceprintStateChanged -= OnVoiceprintStateChanged;
        _lifetimeCts.Dispose();
        GC.SuppressFinalize(this);
    }
}
