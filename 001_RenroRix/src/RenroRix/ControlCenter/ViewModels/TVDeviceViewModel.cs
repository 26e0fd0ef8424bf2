/*
 * View model for a TV casting device page: it exposes three toggle items (clone, window, extend)
 * and keeps them in step with the Miracast runtime service and the device's synergy sub-work
 * states. A toggle records a single pending action, disables all items, and asks the service to
 * start or switch, cancel or stop. The result arrives either as the awaited bool or through
 * StateChanged events. Both routes end in CompleteConnected, ClearProjectionState or
 * HandleOperationFailure, which clear the pending action and re-enable the items. Event handlers
 * marshal to the UI dispatcher and recheck _disposed, and Dispose removes every subscription made
 * in the constructor.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenroRix.ControlCenter.Localization;
using RenroRix.ControlCenter.Models;
using RenroRix.Popups;
using RenroRix.Resources;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.ViewModels;

/// <summary>
/// TV投屏设备页视图模型
/// </summary>
public sealed class TVDeviceViewModel : DeviceDetailViewModelBase
{
    /// <summary>
    /// One logger shared by all instances of this view model.
    /// </summary>
    private static readonly AppLogger Log = AppLog.For<TVDeviceViewModel>();

    /// <summary>
    /// Each action maps to exactly one item through GetItem and one projection mode through
    /// ToProjectionMode.
    /// </summary>
    private enum TvCastAction
    {
        Clone,
        Window,
        Extend
    }

    /// <summary>
    /// Non-null while one operation is in flight, and it acts as a lock: ToggleCastAsync,
    /// OpenWindowCastSelector and RefreshFromDeviceSynergyState bail out while it is set. Only
    /// CompleteConnected, ClearProjectionState and HandleOperationFailure clear it.
    /// </summary>
    private TvCastAction? _pendingAction;
    /// <summary>
    /// Last known connection state, used to choose between cancel and stop when turning off, and to
    /// decide whether the window item shows its secondary button.
    /// </summary>
    private MiracastRuntimeState _runtimeState;
    /// <summary>
    /// Position of the extended display relative to this screen; it is rendered into the extend
    /// item's description.
    /// </summary>
    private MiracastMonitorPosition _monitorPosition;
    /// <summary>
    /// The collection currently subscribed to, kept so its handler can be removed when the stage
    /// swaps the collection or on Dispose.
    /// </summary>
    private INotifyCollectionChanged? _subscribedSubWorkStates;
    /// <summary>
    /// True when the pending action turns casting on, false when it turns it off. IsPending
    /// compares it with _pendingAction so that stale failures are ignored.
    /// </summary>
    private bool _pendingDesired;
    private bool _disposed;

    public DeviceModel Device { get; }
    public FuncItemModel CloneItem { get; }
    public FuncItemModel WindowItem { get; }
    public FuncItemModel ExtendItem { get; }

    // Tracks the previous mode before an action was initiated,
    // so the UI can be reverted if the operation fails.
    private MiracastProjectionMode _previousMode = MiracastProjectionMode.Unknown;

    // Tracks the currently active projection mode.
    private MiracastProjectionMode _currentMode = MiracastProjectionMode.Unknown;

    public TVDeviceViewModel(DeviceModel device)
    {
        Device = device;

        // Reads the current sub-work state of each cast kind from the device stage.
        var clone = Device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.TVCastClone);
        var window = Device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.TVCastWindow);
        var extend = Device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.TVCastExtend);

        // GetInitialMode checks clone first, then window, then extend, so if several are opened
        // the earliest wins. Any opened mode counts as a live connection.
        _currentMode = GetInitialMode(clone, window, extend);
        _runtimeState = _currentMode == MiracastProjectionMode.Unknown
            ? MiracastRuntimeState.Unknown
            : MiracastRuntimeState.Connected;
        // An Unknown position from the service falls back to Right, so an initial extend
        // description is never empty; Right formats as TvCastExtendPositionRight.
        _monitorPosition = MiracastRuntimeService.Instance.GetMonitorPosition(Device.Id);
        if (_monitorPosition == MiracastMonitorPosition.Unknown)
            _monitorPosition = MiracastMonitorPosition.Right;

        CloneItem = CreateCastItem(TvCastAction.Clone, clone);
        WindowItem = CreateCastItem(TvCastAction.Window, window);
        ExtendItem = CreateCastItem(TvCastAction.Extend, extend);

        // All four subscriptions and the collection handler are undone in Dispose.
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;
        MiracastRuntimeService.Instance.StateChanged += OnMiracastRuntimeStateChanged;
        MiracastRuntimeService.Instance.MonitorPositionChanged += OnMiracastMonitorPositionChanged;
        Device.CurDeviceSynergyStage.PropertyChanged += OnDeviceSynergyStagePropertyChanged;
        // Replacing the collection is reported through PropertyChanged, while edits inside it come
        // only through CollectionChanged, so both are watched.
        AttachSubWorkStates(Device.CurDeviceSynergyStage.SubWorkStates);
    }

    /// <summary>
    /// Builds an item from its initial sub-work state: Opening shows loading with the connecting
    /// text, and Opened or Closing shows it checked. Only the window item gets a secondary selector
    /// command and icon.
    /// </summary>
    private FuncItemModel CreateCastItem(TvCastAction action, DeviceSubWorkState initialState)
    {
        var isOpened = IsOpened(initialState);
        var item = new FuncItemModel
        {
            Name = GetName(action, isOpened),
            Description = initialState switch
            {
                DeviceSubWorkState.Opening => Strings.DeviceCenter_Connecting,
                DeviceSubWorkState.Opened when action == TvCastAction.Extend => GetExtendDescription(),
                _ => string.Empty
            },
            Icon = LoadSvg(GetIcon(action, isOpened), ThemeManager.Instance.IsDark),
            IsEnabled = true,
            IsChecked = isOpened,
            IsLoading = initialState == DeviceSubWorkState.Opening,
            ToggleCommand = new AsyncRelayCommand(() => ToggleCastAsync(action)),
            SecondaryCommand = action == TvCastAction.Window ? new RelayCommand(OpenWindowCastSelector) : null,
            SecondaryIcon = action == TvCastAction.Window ? LoadSvg("WindowCastSwitch.svg", ThemeManager.Instance.IsDark) : null,
            ShowSecondaryButton = action == TvCastAction.Window && isOpened
        };
        return item;
    }

    /// <summary>
    /// The bound toggle has already flipped IsChecked by the time this runs, so the item's
    /// IsChecked is read as the requested target state.
    /// </summary>
    private async Task ToggleCastAsync(TvCastAction action)
    {
        if (_disposed)
            return;

        var item = GetItem(action);
        var desired = item.IsChecked;
        // With another operation in flight, the item is redrawn from _currentMode to undo the
        // toggle's flip, and nothing is sent.
        if (_pendingAction != null)
        {
            ApplyModeVisual(_currentMode);
            return;
        }
        // Turning window casting on only opens the window selector popup; this method starts no
        // cast for it.
        if (desired && action == TvCastAction.Window)
        {
            OpenWindowCastSelector();
            return;
        }
        // Captured before _runtimeState is overwritten below: while a connection is still
        // Connecting or Verifying, turning off cancels it instead of stopping it.
        var hadActiveSession = _runtimeState is MiracastRuntimeState.Connecting
            or MiracastRuntimeState.Verifying;
        _pendingAction = action;
        _pendingDesired = desired;
        // Saved so HandleOperationFailure can restore the mode that was active before this
        // request.
        _previousMode = _currentMode;
        ApplyPendingVisual(action, desired);
        SetItemsEnabled(false);
        if (desired)
            _runtimeState = MiracastRuntimeState.Connecting;

        try
        {
            bool success;
            if (desired)
            {
                success = await MiracastRuntimeService.Instance.StartOrSwitchAsync(
                    Device.Id,
                    ToProjectionMode(action));
            }
            else if (hadActiveSession)
            {
                success = await MiracastRuntimeService.Instance.CancelAsync(Device.Id);
            }
            else
            {
                success = await MiracastRuntimeService.Instance.StopAsync(Device.Id);
            }

            // A false result is reported only if this same request is still pending, because a
            // StateChanged event may already have settled it. On success the pending state is left
            // for the runtime events to clear.
            if (!success && IsPending(action, desired))
                HandleOperationFailure(action, desired, desired ? Strings.ControlCenter_ConnectFailed : Strings.ControlCenter_DisconnectFailed);
        }
        catch (Exception ex)
        {
            // The exception message is masked before logging, and the failure path is the same as
            // for a false result.
            Log.Warn($"TV Miracast RPC failed: action={action}, desired={desired}, error={ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            if (IsPending(action, desired))
                HandleOperationFailure(action, desired, desired ? Strings.ControlCenter_ConnectFailed : Strings.ControlCenter_DisconnectFailed);
        }
    }

    /// <summary>
    /// Opens the window picker by serializing the device id into a JsonElement payload for the
    /// popup router. It is ignored while an operation is pending.
    /// </summary>
    private void OpenWindowCastSelector()
    {
        if (_pendingAction != null)
        {
            Log.Warn("TV Miracast window selector ignored while another operation is pending: deviceId=" + AppLog.MaskDeviceId(Device.Id));
            return;
        }
        var data = JsonSerializer.SerializeToElement(
            new PopupDeviceIdPayload(Device.Id));
        PopWindowRouter.Instance.Handle(PopupType.MiracastWindowSelect, data);
    }

    private void OnMiracastRuntimeStateChanged(MiracastStateChange change)
    {
        // Device ids are matched through the service's equivalence check, not by plain equality.
        if (_disposed || !MiracastRuntimeService.Instance.AreDeviceIdsEquivalent(change.DeviceId, Device.Id))
            return;

        // Service events may arrive on any thread, so the state change is applied on the UI
        // dispatcher.
        RunOnUi(() => ApplyRuntimeState(change));
    }

    private void OnMiracastMonitorPositionChanged(MiracastMonitorPositionChange change)
    {
        if (_disposed || !MiracastRuntimeService.Instance.AreDeviceIdsEquivalent(change.DeviceId, Device.Id))
            return;

        RunOnUi(() =>
        {
            // Rechecked inside the callback because a queued BeginInvoke can run after Dispose.
            if (_disposed)
                return;

            _monitorPosition = change.Position;
            // The description is refreshed only while extend is shown as connected. Otherwise the
            // stored position is used the next time GetExtendDescription runs.
            if (_currentMode == MiracastProjectionMode.Extend
                && _runtimeState == MiracastRuntimeState.Connected)
            {
                ExtendItem.Description = GetExtendDescription();
            }
        });
    }

    private void OnDeviceSynergyStagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The subscription is moved first when the collection instance changes, so later edits to
        // the new collection are observed.
        if (e.PropertyName == nameof(DeviceSynergyStage.SubWorkStates))
            AttachSubWorkStates(Device.CurDeviceSynergyStage.SubWorkStates);
        if (e.PropertyName is nameof(DeviceSynergyStage.State) or nameof(DeviceSynergyStage.SubWorkStates))
            RunOnUi(RefreshFromDeviceSynergyState);
    }

    private void AttachSubWorkStates(INotifyCollectionChanged? subWorkStates)
    {
        // The reference check prevents a double subscription, and passing null just unsubscribes
        // the current collection.
        if (ReferenceEquals(_subscribedSubWorkStates, subWorkStates))
            return;
        if (_subscribedSubWorkStates != null)
            _subscribedSubWorkStates.CollectionChanged -= OnSubWorkStatesChanged;
        _subscribedSubWorkStates = subWorkStates;
        if (_subscribedSubWorkStates != null)
            _subscribedSubWorkStates.CollectionChanged += OnSubWorkStatesChanged;
    }

    private void OnSubWorkStatesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RunOnUi(RefreshFromDeviceSynergyState);
    }

    private void RefreshFromDeviceSynergyState()
    {
        // Skipped while an operation is pending so the stage's state does not overwrite the
        // loading visuals. The stage is otherwise treated as authoritative: any opened sub-work
        // sets Connected, none sets Unknown.
        if (_disposed || _pendingAction != null)
            return;
        var clone = Device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.TVCastClone);
        var window = Device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.TVCastWindow);
        var extend = Device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.TVCastExtend);
        var authoritativeMode = GetInitialMode(clone, window, extend);
        _currentMode = authoritativeMode;
        _runtimeState = authoritativeMode == MiracastProjectionMode.Unknown
            ? MiracastRuntimeState.Unknown
            : MiracastRuntimeState.Connected;
        ApplyModeVisual(authoritativeMode);
    }

    private void ApplyRuntimeState(MiracastStateChange change)
    {
        if (_disposed)
            return;
        switch (change.State)
        {
            case MiracastRuntimeState.Connecting:
                _runtimeState = change.State;
                // With no pending action of its own but the window item checked, the window item
                // is shown as loading.
                if (_pendingAction is { } connectingAction)
                    ApplyPendingVisual(connectingAction, true);
                else if (WindowItem.IsChecked)
                    SetItemVisual(WindowItem, TvCastAction.Window, true, true, Strings.DeviceCenter_Connecting);
                SetItemsEnabled(false); break;

            case MiracastRuntimeState.Verifying:
                _runtimeState = change.State;
                SetItemsEnabled(false); break;

            case MiracastRuntimeState.Connected:
            {
                // The mode falls back in this order: the event's mode, the pending action's mode,
                // the current mode, then Clone. Example: an event with Unknown while Extend is
                // pending gives Extend.
                var mode = change.Mode;
                if (mode == MiracastProjectionMode.Unknown && _pendingAction is { } pending)
                    mode = ToProjectionMode(pending);
                if (mode == MiracastProjectionMode.Unknown)
                    mode = _currentMode;
                if (mode == MiracastProjectionMode.Unknown)
                    mode = MiracastProjectionMode.Clone;
                CompleteConnected(mode); break;
            }

            case MiracastRuntimeState.Disconnecting:
                _runtimeState = change.State;
                if (_pendingAction is { } disconnectingAction)
                    ApplyPendingVisual(disconnectingAction, false);
                SetItemsEnabled(false); break;

            case MiracastRuntimeState.Failed:
            case MiracastRuntimeState.Rejected:
                // A failure that kept an existing connection in a known mode settles as connected
                // in that mode, which also clears the pending action.
                if (change.ConnectionPreserved && change.Mode != MiracastProjectionMode.Unknown)
                {
                    CompleteConnected(change.Mode);
                    break;
                }
                // Failures arriving by event restore the previous mode without a toast.
                if (_pendingAction is { } failedAction)
                    HandleOperationFailure(failedAction, _pendingDesired, string.Empty, false);
                else
                    ClearProjectionState();
                break;

            case MiracastRuntimeState.Disconnected:
                // Normally is false for an unexpected drop. The message is chosen from
                // _pendingDesired before ClearProjectionState resets it to false, so this order
                // matters.
                var showDisconnectedFailure = !change.Normally;
                var disconnectedMessage = _pendingDesired ? Strings.ControlCenter_ConnectFailed : Strings.ControlCenter_DisconnectFailed;
                ClearProjectionState();
                if (showDisconnectedFailure)
                    ShowDeviceToast(disconnectedMessage);
                break;

            case MiracastRuntimeState.Canceled:
                if (change.ConnectionPreserved && change.Mode != MiracastProjectionMode.Unknown)
                {
                    CompleteConnected(change.Mode);
                    break;
                }
                ClearProjectionState();
                break;
        }
    }

    /// <summary>
    /// Settles any operation as connected in the given mode and unlocks all items. The runtime
    /// state is set before ApplyModeVisual so the window's secondary button can appear.
    /// </summary>
    private void CompleteConnected(MiracastProjectionMode mode)
    {
        _currentMode = mode;
        _runtimeState = MiracastRuntimeState.Connected;
        _pendingAction = null;
        _pendingDesired = false;
        _previousMode = MiracastProjectionMode.Unknown;
        ApplyModeVisual(mode);
        SetItemsEnabled(true);
    }

    /// <summary>
    /// Settles everything as not casting: all items are unchecked and not loading, and all are
    /// re-enabled.
    /// </summary>
    private void ClearProjectionState()
    {
        _currentMode = MiracastProjectionMode.Unknown;
        _runtimeState = MiracastRuntimeState.Unknown;
        _pendingAction = null;
        _pendingDesired = false;
        _previousMode = MiracastProjectionMode.Unknown;
        ApplyModeVisual(MiracastProjectionMode.Unknown);
        SetItemsEnabled(true);
    }

    /// <summary>
    /// Rolls back to _previousMode on the UI thread; the continuation after the await may not be on
    /// it. If an event already settled this request, IsPending fails and nothing changes. Example:
    /// switching from Clone to Extend fails, so Clone is checked again with the state Connected.
    /// </summary>
    private void HandleOperationFailure(TvCastAction action, bool desired, string message, bool showToast = true)
    {
        RunOnUi(() =>
        {
            if (!IsPending(action, desired) || _disposed)
                return;
            _currentMode = _previousMode;
            _runtimeState = _currentMode == MiracastProjectionMode.Unknown
                ? MiracastRuntimeState.Unknown
                : MiracastRuntimeState.Connected;
            _pendingAction = null;
            _pendingDesired = false;
            _previousMode = MiracastProjectionMode.Unknown;
            ApplyModeVisual(_currentMode);
            SetItemsEnabled(true);
            if (showToast)
                ShowDeviceToast(message);
        });
    }

    /// <summary>
    /// Turning on unchecks every item and then marks the target as loading. Turning off marks only
    /// the target as unchecked and loading, leaving the others untouched.
    /// </summary>
    private void ApplyPendingVisual(TvCastAction action, bool desired)
    {
        if (desired)
        {
            ApplyModeVisual(MiracastProjectionMode.Unknown);
            var item = GetItem(action);
            SetItemVisual(item, action, true, true, Strings.DeviceCenter_Connecting);
            return;
        }
        var stoppedItem = GetItem(action);
        SetItemVisual(stoppedItem, action, false, true, string.Empty);
    }

    /// <summary>
    /// Exactly the item matching the mode is checked, and Unknown unchecks all three. Loading is
    /// cleared on every item.
    /// </summary>
    private void ApplyModeVisual(MiracastProjectionMode mode)
    {
        SetItemVisual(CloneItem, TvCastAction.Clone, mode == MiracastProjectionMode.Clone, false, string.Empty);
        SetItemVisual(WindowItem, TvCastAction.Window, mode == MiracastProjectionMode.Window, false, string.Empty);
        SetItemVisual(ExtendItem, TvCastAction.Extend, mode == MiracastProjectionMode.Extend, false,
            mode == MiracastProjectionMode.Extend ? GetExtendDescription() : string.Empty);
    }

    /// <summary>
    /// Positions outside the eight mapped values give an empty description instead of a
    /// half-formatted string.
    /// </summary>
    private string GetExtendDescription()
    {
        var positionText = _monitorPosition switch
        {
            MiracastMonitorPosition.Top => DeviceDetailText.TvCastExtendPositionTop,
            MiracastMonitorPosition.Bottom => DeviceDetailText.TvCastExtendPositionBottom,
            MiracastMonitorPosition.LeftTop => DeviceDetailText.TvCastExtendPositionLeftTop,
            MiracastMonitorPosition.Left => DeviceDetailText.TvCastExtendPositionLeft,
            MiracastMonitorPosition.LeftBottom => DeviceDetailText.TvCastExtendPositionLeftBottom,
            MiracastMonitorPosition.RightTop => DeviceDetailText.TvCastExtendPositionRightTop,
            MiracastMonitorPosition.Right => DeviceDetailText.TvCastExtendPositionRight,
            MiracastMonitorPosition.RightBottom => DeviceDetailText.TvCastExtendPositionRightBottom,
            _ => string.Empty
        };

        return string.IsNullOrEmpty(positionText)
            ? string.Empty
            : string.Format(CultureInfo.CurrentCulture, DeviceDetailText.TvCastExtendDescription, positionText);
    }

    /// <summary>
    /// Reads _runtimeState, so callers update it before calling: the window's secondary button
    /// shows only when that item is checked and the state is Connected.
    /// </summary>
    private void SetItemVisual(FuncItemModel item, TvCastAction action, bool isChecked, bool isLoading, string description)
    {
        item.Name = GetName(action, isChecked);
        item.Icon = LoadSvg(GetIcon(action, isChecked), ThemeManager.Instance.IsDark);
        item.IsChecked = isChecked;
        item.IsLoading = isLoading;
        item.Description = description;
        item.ShowSecondaryButton = action == TvCastAction.Window && isChecked
            && _runtimeState == MiracastRuntimeState.Connected;
    }

    private void SetItemsEnabled(bool enabled)
    {
        CloneItem.IsEnabled = enabled;
        WindowItem.IsEnabled = enabled;
        ExtendItem.IsEnabled = enabled;
    }

    /// <summary>
    /// An operation is pending only when both the action and its direction match the current
    /// request.
    /// </summary>
    private bool IsPending(TvCastAction action, bool desired)
        => _pendingAction == action && _pendingDesired == desired;

    /// <summary>
    /// Any value other than Clone or Window resolves to the extend item.
    /// </summary>
    private FuncItemModel GetItem(TvCastAction action) => action switch
    {
        TvCastAction.Clone => CloneItem,
        TvCastAction.Window => WindowItem,
        _ => ExtendItem
    };

    private static MiracastProjectionMode ToProjectionMode(TvCastAction action) => action switch
    {
        TvCastAction.Clone => MiracastProjectionMode.Clone,
        TvCastAction.Window => MiracastProjectionMode.Window,
        _ => MiracastProjectionMode.Extend
    };

    private static string GetName(TvCastAction action, bool isOpened) => (action, isOpened) switch
    {
        (TvCastAction.Clone, false) => DeviceDetailText.TvCloneCast,
        (TvCastAction.Clone, true) => DeviceDetailText.TvCloneCastOpened,
        (TvCastAction.Window, false) => DeviceDetailText.TvWindowCast,
        (TvCastAction.Window, true) => DeviceDetailText.TvWindowCastOpened,
        (TvCastAction.Extend, false) => DeviceDetailText.TvExtendCast,
        _ => DeviceDetailText.TvExtendCastOpened
    };

    private static string GetIcon(TvCastAction action, bool isOpened) => (action, isOpened) switch
    {
        (TvCastAction.Clone, false) => "CloneCastToTV.svg",
        (TvCastAction.Clone, true) => "CloneCastToTV_Opened.svg",
        (TvCastAction.Window, false) => "WindowCastToTV.svg",
        (TvCastAction.Window, true) => "WindowCastToTV_Opened.svg",
        (TvCastAction.Extend, false) => "ExtendCastToTV.svg",
        _ => "ExtendCastToTV_Opened.svg"
    };

    /// <summary>
    /// Closing still counts as opened, so an item stays checked until its sub-work has fully
    /// closed.
    /// </summary>
    private static bool IsOpened(DeviceSubWorkState state)
        => state is DeviceSubWorkState.Opened or DeviceSubWorkState.Closing;

    private static MiracastProjectionMode GetInitialMode(DeviceSubWorkState cloneState, DeviceSubWorkState windowState, DeviceSubWorkState extendState)
    {
        if (IsOpened(cloneState))
            return MiracastProjectionMode.Clone;
        if (IsOpened(windowState))
            return MiracastProjectionMode.Window;
        if (IsOpened(extendState))
            return MiracastProjectionMode.Extend;
        return MiracastProjectionMode.Unknown;
    }

    /// <summary>
    /// Does nothing when there is no application dispatcher or it is shutting down, so late
    /// callbacks are dropped. It runs inline on the UI thread and queues asynchronously from other
    /// threads.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return;
        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Reloads each icon for the new theme while keeping its current checked or unchecked variant.
    /// </summary>
    private void OnThemeChanged(bool isDark)
    {
        RunOnUi(() =>
        {
            if (_disposed)
                return;
            CloneItem.Icon = LoadSvg(GetIcon(TvCastAction.Clone, CloneItem.IsChecked), isDark);
            WindowItem.Icon = LoadSvg(GetIcon(TvCastAction.Window, WindowItem.IsChecked), isDark);
            ExtendItem.Icon = LoadSvg(GetIcon(TvCastAction.Extend, ExtendItem.IsChecked), isDark);
        });
    }

    /// <summary>
    /// Resolves the icon file from the Dark or Light theme folder.
    /// </summary>
    private static System.Windows.Media.ImageSource? LoadSvg(string file, bool isDark)
        => Converters.SvgIconConverter.LoadFromPath(Converters.SvgIconConverter.GetIconPath(file, isDark ? "Dark" : "Light"));

    /// <summary>
    /// Safe to call twice. _disposed is set first so any callbacks already queued on the dispatcher
    /// return early.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        MiracastRuntimeService.Instance.StateChanged -= OnMiracastRuntimeStateChanged;
        MiracastRuntimeService.Instance.MonitorPositionChanged -= OnMiracastMonitorPositionChanged;
        Device.CurDeviceSynergyStage.PropertyChanged -= OnDeviceSynergyStagePropertyChanged;
        AttachSubWorkStates(null);
        base.Dispose();
    }
}
