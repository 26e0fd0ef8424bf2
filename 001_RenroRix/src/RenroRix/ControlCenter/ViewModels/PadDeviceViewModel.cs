/*
 * Drives a pad device's collaboration panel, made of three toggle items (clone mirroring, extended
 * screen and keyboard/mouse share), each mapped to a PadAction. When the user toggles an item,
 * HandleItemToggleAsync records the pending action and the item that was on before. It shows a
 * loading state, disables every item, starts a 30-second watcher and then calls SmartShareService.
 * SmartShareService events (share starting, share state, share exception, cooperation state) then
 * settle the items and the device's synergy state. A false RPC result, an exception, a failure
 * event or the watcher firing all go through HandleOperationFailureCore, which puts back the item
 * that was on before. Dispose detaches every service and item handler that the constructor
 * attached.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Localization;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Notifications;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.ViewModels;

public partial class PadDeviceViewModel : RingDeviceViewModelBase
{
    private static readonly AppLogger Log = AppLog.For<PadDeviceViewModel>();

    /// <summary>
    /// Makes Dispose run its cancellation, unsubscription and base disposal only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Identifies which collaboration item a toggle or service event concerns; every item in
    /// _itemActions maps to exactly one value.
    /// </summary>
    private enum PadAction
    {
        Clone,
        Extend,
        Share
    }

    [ObservableProperty]
    private bool _showFuncList = true;

    /// <summary>
    /// Reloaded whenever battery percent, charging state or theme changes.
    /// </summary>
    [ObservableProperty]
    private ImageSource _batteryIcon;

    /// <summary>
    /// Maps each item to its action; FindItem scans it for the first entry with a given action, and
    /// most loops walk it to touch all items.
    /// </summary>
    private readonly Dictionary<FuncItemModel, PadAction> _itemActions = new();
    /// <summary>
    /// Keeps each lambda handler so Dispose can detach the same delegate instance that was
    /// attached.
    /// </summary>
    private readonly List<(FuncItemModel Item, PropertyChangedEventHandler Handler)> _itemSubscriptions = new();

    /// <summary>
    /// Token source of the current timeout watcher, or null when none runs; each start replaces it,
    /// and the watcher compares identity against it before reporting a failure.
    /// </summary>
    private CancellationTokenSource? _operationTimeout;
    /// <summary>
    /// Action awaiting confirmation from the service, or null when idle; share exception events are
    /// ignored unless this is Share.
    /// </summary>
    private PadAction? _pendingAction;
    /// <summary>
    /// On a switch-on, the other item that was checked before, so a failure can reopen it; on a
    /// switch-off, the action itself.
    /// </summary>
    private PadAction? _previousAction;
    /// <summary>
    /// True when the pending operation turns an item on, false when it turns one off.
    /// </summary>
    private bool _pendingDesired;
    /// <summary>
    /// Set while SetItemVisual writes item properties, so the IsChecked handler does not treat
    /// those writes as user toggles.
    /// </summary>
    private bool _suppressItemWrite;
    /// <summary>
    /// Last known extend position; it starts from the service value and is updated on
    /// PositionChanged, and only the Extend item's description reads it.
    /// </summary>
    private PadExtendPosition _padExtendPosition;

    /// <summary>
    /// Zero or a negative percent gives an empty string; 57 gives "57%".
    /// </summary>
    public string BatteryText => Device.BatteryPercent > 0 ? $"{Device.BatteryPercent}%" : string.Empty;

    /// <summary>
    /// True if the device reports the battery feature or any positive reading, even without the
    /// feature flag.
    /// </summary>
    public bool HasBattery => Device.HasFeature(DeviceFeatureType.BatteryLevel) || Device.BatteryPercent > 0;

    public override bool BatteryActivitySeparatorVisible => HasBattery && ActivityVisible;

    /// <summary>
    /// Filled once in the constructor in the order Clone, Extend, Share.
    /// </summary>
    public ObservableCollection<FuncItemModel> CollaborationItems { get; } = new();

    public PadDeviceViewModel(DeviceModel device) : base(device)
    {
        RefreshActivityFromDevice();
        BatteryIcon = LoadBatteryIcon(ThemeManager.Instance.IsDark);
        // Read before the items are built, because an item already opened as Extend takes its
        // description from this position.
        _padExtendPosition = SmartShareService.Instance.GetPadExtendPosition(Device.Id);
        AddCollaborationItems();
        // Handlers are attached only after the items exist, since every handler looks items up
        // through _itemActions.
        SmartShareService.Instance.DeviceFeatureChanged += OnDeviceFeatureChanged;
        SmartShareService.Instance.PadShareStarting += OnPadShareStarting;
        SmartShareService.Instance.PadShareStateChanged += OnPadShareStateChanged;
        SmartShareService.Instance.PadShareExceptionOccurred += OnPadShareExceptionOccurred;
        SmartShareService.Instance.PadCooperationStateChanged += OnPadCooperationStateChanged;
        // Started without awaiting; the method swallows its own errors.
        _ = RefreshPadCooperationStateAsync();
    }

    /// <summary>
    /// Battery-derived properties are re-raised for battery percent and charging changes only.
    /// </summary>
    protected override void OnDevicePropertyChangedCore(PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DeviceModel.BatteryPercent) or nameof(DeviceModel.IsCharging))
        {
            OnPropertyChanged(nameof(BatteryText));
            OnPropertyChanged(nameof(HasBattery));
            OnPropertyChanged(nameof(BatteryActivitySeparatorVisible));
            BatteryIcon = LoadBatteryIcon(ThemeManager.Instance.IsDark);
        }
    }

    /// <summary>
    /// Clone and Extend both depend on the PadMirror feature flag, while Share depends on PadShare.
    /// </summary>
    private void AddCollaborationItems()
    {
        AddCollaborationItem(
            PadAction.Clone,
            DeviceDetailText.PadCastClone,
            "PadCastClone.svg",
            "PadCastClone_Opened.svg",
            DeviceSynergyState.PadCastClone,
            DeviceFeatureType.PadMirror);

        AddCollaborationItem(
            PadAction.Extend,
            DeviceDetailText.PadCastExtend,
            "PadCastExtend.svg",
            "PadCastExtend_Opened.svg",
            DeviceSynergyState.PadCastExtend,
            DeviceFeatureType.PadMirror);

        AddCollaborationItem(
            PadAction.Share,
            DeviceDetailText.PadShare,
            "KeyboardMouseShare.svg",
            "KeyboardMouseShare_Opened.svg",
            DeviceSynergyState.PadShare,
            DeviceFeatureType.PadShare);
    }

    /// <summary>
    /// Builds an item from the device's current sub-work state: Opened or Opening shows it checked
    /// with the opened icon, and Opening also marks it loading with the connecting text. Opened
    /// gets the action's opened description, which is non-empty only for Extend. Visibility follows
    /// the feature flag.
    /// </summary>
    private void AddCollaborationItem(
        PadAction action,
        string name,
        string normalIcon,
        string openedIcon,
        DeviceSynergyState synergyState,
        DeviceFeatureType feature)
    {
        var state = Device.CurDeviceSynergyStage.GetSubWorkState(synergyState);
        var opened = state is DeviceSubWorkState.Opened or DeviceSubWorkState.Opening;

        var item = new FuncItemModel
        {
            Name = name,
            Icon = LoadSvg(opened ? openedIcon : normalIcon, ThemeManager.Instance.IsDark),
            IsEnabled = true,
            IsVisible = Device.Features.HasFlag(feature),
            IsChecked = opened,
            IsLoading = state == DeviceSubWorkState.Opening,
            Description = state switch
            {
                DeviceSubWorkState.Opened => GetOpenedDescription(action),
                DeviceSubWorkState.Opening => Strings.DeviceCenter_Connecting,
                _ => string.Empty
            }
        };

        // Registered before the handler is attached, because the handler's path reads the map
        // through FindItem and SetItemVisual.
        _itemActions[item] = action;

        // Reacts only to IsChecked changes the user makes; writes made through SetItemVisual are
        // filtered by _suppressItemWrite.
        PropertyChangedEventHandler handler = async (_, e) =>
        {
            if (e.PropertyName != nameof(FuncItemModel.IsChecked) || _suppressItemWrite)
                return;

            await HandleItemToggleAsync(item, action);
        };
        item.PropertyChanged += handler;
        _itemSubscriptions.Add((item, handler));
        CollaborationItems.Add(item);
    }

    /// <summary>
    /// Takes the requested state from the item's new IsChecked value, and starts nothing while the
    /// item is still loading.
    /// </summary>
    private async Task HandleItemToggleAsync(FuncItemModel item, PadAction action)
    {
        var desired = item.IsChecked;
        if (item.IsLoading)
            return;

        _pendingAction = action;
        _pendingDesired = desired;
        // For example, if Extend is on and the user checks Share, previous becomes Extend; when
        // unchecking, previous is Share itself.
        _previousAction = desired ? GetActiveAction(action) : action;
        // Stops any earlier watcher before this operation starts its own.
        CancelOperationTimeout();

        // When switching on, other items are unchecked at once and the previously open action's
        // device state goes to Normal. When switching off, device state waits for the service's
        // confirmation.
        if (desired)
        {
            ClearOtherActionVisuals(action);
            UpdateDeviceStateForAction(_previousAction, DeviceSubWorkState.Normal);
            UpdateDeviceStateForAction(action, DeviceSubWorkState.Opening);
        }
        SetItemVisual(item, desired, true, desired ? Strings.DeviceCenter_Connecting : string.Empty);
        // All items are disabled so a second toggle cannot start while this one is unresolved;
        // they are enabled again by a confirmation event, a failure or the timeout.
        SetItemsEnabled(false);
        StartOperationTimeout(action, desired);

        try
        {
            // Clone and Extend are stopped by the same StopPadCooperationAsync call, since they
            // are two modes of one cooperation session.
            var result = action switch
            {
                PadAction.Clone => desired
                    ? await SmartShareService.Instance.StartPadCooperationAsync(Device.Id, PadCooperationProjectStatus.Clone)
                    : await SmartShareService.Instance.StopPadCooperationAsync(Device.Id),
                PadAction.Extend => desired
                    ? await SmartShareService.Instance.StartPadCooperationAsync(Device.Id, PadCooperationProjectStatus.Extend)
                    : await SmartShareService.Instance.StopPadCooperationAsync(Device.Id),
                PadAction.Share => desired
                    ? await SmartShareService.Instance.StartPadShareAsync(Device.Id, true)
                    : await SmartShareService.Instance.ExitPadShareAsync(Device.Id),
                _ => false
            };

            // A true result does not finish the operation; completion comes from a service event
            // or the 30-second timeout.
            if (!result)
            {
                HandleRpcFailure(action, desired);
            }
        }
        catch (Exception ex)
        {
            // The exception message is masked before it is logged, then handled like a false
            // result.
            Log.Warn($"Pad RPC failed: action={action}, desired={desired}, error={ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            HandleRpcFailure(action, desired);
        }
    }

    /// <summary>
    /// Puts a Share start raised through the service into the same pending and loading state as a
    /// user toggle; _previousAction is not set here.
    /// </summary>
    private void OnPadShareStarting(string deviceId)
    {
        if (deviceId != Device.Id)
            return;

        RunOnUi(() =>
        {
            _pendingAction = PadAction.Share;
            _pendingDesired = true;
            ClearOtherActionVisuals(PadAction.Share);
            UpdateDeviceStateForAction(PadAction.Share, DeviceSubWorkState.Opening);
            SetItemVisual(FindItem(PadAction.Share), true, true, Strings.DeviceCenter_Connecting);
            SetItemsEnabled(false);
            StartOperationTimeout(PadAction.Share, desired: true);
        });
    }

    /// <summary>
    /// Acts only while a Share operation is pending, and calls the core handler directly because it
    /// already runs through RunOnUi; no toast is shown.
    /// </summary>
    private void OnPadShareExceptionOccurred(string deviceId, int exceptionCode)
    {
        if (deviceId != Device.Id)
            return;

        RunOnUi(() =>
        {
            if (_pendingAction != PadAction.Share)
                return;

            var (_, message) = PadShareFailureNotificationPolicy.GetExceptionText(exceptionCode);
            HandleOperationFailureCore(PadAction.Share, _pendingDesired, message, showToast: false);
        });
    }

    /// <summary>
    /// Confirms Share opening or closing: opening resets Clone and Extend to Normal and marks Share
    /// Opened, while closing touches only Share. Either way the panel returns to idle.
    /// </summary>
    private void OnPadShareStateChanged(string deviceId, bool opened)
    {
        if (deviceId != Device.Id)
            return;

        RunOnUi(() =>
        {
            var item = FindItem(PadAction.Share);
            if (item == null)
                return;

            CancelOperationTimeout();
            if (opened)
            {
                ClearOtherActionVisuals(PadAction.Share);
                UpdateDeviceStateForAction(PadAction.Clone, DeviceSubWorkState.Normal);
                UpdateDeviceStateForAction(PadAction.Extend, DeviceSubWorkState.Normal);
                UpdateDeviceStateForAction(PadAction.Share, DeviceSubWorkState.Opened);
            }
            else
            {
                UpdateDeviceStateForAction(PadAction.Share, DeviceSubWorkState.Normal);
            }
            SetItemVisual(item, opened, false, string.Empty);
            _pendingAction = null;
            _previousAction = null;
            SetItemsEnabled(true);
        });
    }

    /// <summary>
    /// Translates cooperation runtime states for this device into item visuals and device synergy
    /// states.
    /// </summary>
    private void OnPadCooperationStateChanged(PadCooperationStateChange change)
    {
        if (change.DeviceId != Device.Id)
            return;

        RunOnUi(() =>
        {
            switch (change.State)
            {
                case PadCooperationRuntimeState.CloneOpened:
                    SetPadCooperationOpened(PadAction.Clone);
                    break;
                case PadCooperationRuntimeState.ExtendOpened:
                    SetPadCooperationOpened(PadAction.Extend);
                    break;
                // A connecting report whose project status is neither Clone nor Extend is ignored.
                case PadCooperationRuntimeState.Connecting:
                {
                    var action = ToAction(change.ProjectStatus);
                    if (action == null)
                        break;
                    ClearOtherActionVisuals(action.Value);
                    UpdateDeviceStateForAction(action, DeviceSubWorkState.Opening);
                    SetItemVisual(FindItem(action.Value), true, true, Strings.DeviceCenter_Connecting);
                    SetItemsEnabled(false);
                    StartOperationTimeout(action.Value, desired: true);
                    break;
                }
                // The new position is always stored, but the description is redrawn only while
                // Extend is checked.
                case PadCooperationRuntimeState.PositionChanged:
                    _padExtendPosition = change.Position;
                    if (FindItem(PadAction.Extend)?.IsChecked == true)
                    {
                        SetItemVisual(FindItem(PadAction.Extend), true, false, GetOpenedDescription(PadAction.Extend));
                    }
                    break;
                // Clone and Extend are both reset, since one closed session ends whichever mode
                // was active.
                case PadCooperationRuntimeState.Closed:
                    CancelOperationTimeout();
                    SetItemVisual(FindItem(PadAction.Clone), false, false, string.Empty);
                    SetItemVisual(FindItem(PadAction.Extend), false, false, string.Empty);
                    UpdateDeviceStateForAction(PadAction.Clone, DeviceSubWorkState.Normal);
                    UpdateDeviceStateForAction(PadAction.Extend, DeviceSubWorkState.Normal);
                    CompletePendingOperation();
                    break;
                case PadCooperationRuntimeState.Failed:
                {
                    // The failure text comes from the policy's presentation for the reported
                    // exception code.
                    var presentation = PadCooperationFailureNotificationPolicy.GetPresentation(change.ExceptionCode);
                    // The action comes from the project status, then the pending action, then
                    // Clone; for example, an unmapped status while Extend is pending gives Extend.
                    var action = ToAction(change.ProjectStatus) ?? _pendingAction ?? PadAction.Clone;
                    HandleOperationFailure(action, _pendingDesired, presentation.Content, showToast: false);
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Leaves exactly one of Clone and Extend Opened and Share Normal in device state, then ends
    /// any pending operation.
    /// </summary>
    private void SetPadCooperationOpened(PadAction action)
    {
        CancelOperationTimeout();
        ClearOtherActionVisuals(action);
        SetItemVisual(FindItem(action), true, false, GetOpenedDescription(action));
        UpdateDeviceStateForAction(
            PadAction.Clone,
            action == PadAction.Clone ? DeviceSubWorkState.Opened : DeviceSubWorkState.Normal);
        UpdateDeviceStateForAction(
            PadAction.Extend,
            action == PadAction.Extend ? DeviceSubWorkState.Opened : DeviceSubWorkState.Normal);
        UpdateDeviceStateForAction(PadAction.Share, DeviceSubWorkState.Normal);
        CompletePendingOperation();
    }

    private string GetOpenedDescription(PadAction action)
    {
        // Only Extend shows an opened description; Clone and Share show none.
        return action == PadAction.Extend ? GetPadExtendDescription() : string.Empty;
    }

    /// <summary>
    /// Any position not listed yields an empty text, and then no formatted description is produced
    /// at all.
    /// </summary>
    private string GetPadExtendDescription()
    {
        var position = _padExtendPosition switch
        {
            PadExtendPosition.Top => DeviceDetailText.PadCastExtendPositionTop,
            PadExtendPosition.Bottom => DeviceDetailText.PadCastExtendPositionBottom,
            PadExtendPosition.LeftTop => DeviceDetailText.PadCastExtendPositionLeftTop,
            PadExtendPosition.Left => DeviceDetailText.PadCastExtendPositionLeft,
            PadExtendPosition.LeftBottom => DeviceDetailText.PadCastExtendPositionLeftBottom,
            PadExtendPosition.RightTop => DeviceDetailText.PadCastExtendPositionRightTop,
            PadExtendPosition.Right => DeviceDetailText.PadCastExtendPositionRight,
            PadExtendPosition.RightBottom => DeviceDetailText.PadCastExtendPositionRightBottom,
            _ => string.Empty
        };

        return string.IsNullOrEmpty(position)
            ? string.Empty
            : string.Format(DeviceDetailText.PadCastExtendDescription, position);
    }

    /// <summary>
    /// Marshals through RunOnUi because callers such as the timeout watcher may resume off the UI
    /// thread.
    /// </summary>
    private void HandleOperationFailure(PadAction action, bool desired, string description, bool showToast = true, string? failureTitle = null)
    {
        RunOnUi(() => HandleOperationFailureCore(action, desired, description, showToast, failureTitle));
    }

    /// <summary>
    /// Reverts to the state before the request. For example, with Extend on, a failed Share
    /// switch-on re-checks Extend as Opened with its description, and unchecks Share with Normal
    /// state and the failure text. A failed switch-off leaves the item checked and Opened.
    /// </summary>
    private void HandleOperationFailureCore(PadAction action, bool desired, string description, bool showToast, string? failureTitle = null)
    {
        CancelOperationTimeout();
        if (desired && _previousAction is { } previous && previous != action)
        {
            SetItemVisual(FindItem(previous), true, false, GetOpenedDescription(previous));
            UpdateDeviceStateForAction(previous, DeviceSubWorkState.Opened);
        }

        var item = FindItem(action);
        SetItemVisual(item, !desired, false, description);
        UpdateDeviceStateForAction(action, desired ? DeviceSubWorkState.Normal : DeviceSubWorkState.Opened);
        CompletePendingOperation();
        SetItemsEnabled(true);
        if (showToast)
            ShowDeviceToastWithTitle(string.IsNullOrEmpty(failureTitle) ? Strings.PadShare_TitleNormal : failureTitle, description);
    }

    private void ShowDeviceToastWithTitle(string title, string content)
    {
        NotificationService.Instance.ShowPrompt(title, content);
    }

    /// <summary>
    /// For Clone and Extend, the policy's text for code -1 is the item description and a separate
    /// device notification is raised. Share shows the connect or disconnect failure text as a
    /// toast.
    /// </summary>
    private void HandleRpcFailure(PadAction action, bool desired)
    {
        if (action is PadAction.Clone or PadAction.Extend)
        {
            var presentation = PadCooperationFailureNotificationPolicy.GetPresentation(exceptionCode: -1);
            HandleOperationFailure(action, desired, presentation.Content, showToast: false);
            PadCooperationFailureNotificationService.ShowOperationFailure(Device.Id);
        }
        else
        {
            HandleOperationFailure(
                action,
                desired,
                desired ? Strings.ControlCenter_ConnectFailed : Strings.ControlCenter_DisconnectFailed);
        }
    }

    /// <summary>
    /// Returns to idle and re-enables items; callers first cancel the timeout themselves where they
    /// need to.
    /// </summary>
    private void CompletePendingOperation()
    {
        _pendingAction = null;
        _previousAction = null;
        _pendingDesired = false;
        SetItemsEnabled(true);
    }

    private bool HasPendingOperation() => _pendingAction.HasValue;

    /// <summary>
    /// Changes visuals only; device synergy states are left for the caller to update.
    /// </summary>
    private void ClearOtherActionVisuals(PadAction activeAction)
    {
        foreach (var pair in _itemActions)
        {
            if (pair.Value != activeAction)
                SetItemVisual(pair.Key, false, false, string.Empty);
        }
    }

    private void SetItemsEnabled(bool enabled)
    {
        foreach (var pair in _itemActions)
        {
            // Hidden items stay disabled even when enabling.
            pair.Key.IsEnabled = enabled && pair.Key.IsVisible;
        }
    }

    private void SetItemVisual(FuncItemModel? item, bool isChecked, bool isLoading, string description)
    {
        // FindItem yields null when no item has the action, for instance after Dispose has cleared
        // the map.
        if (item == null)
            return;

        var action = _itemActions[item];
        _suppressItemWrite = true;
        item.IsChecked = isChecked;
        item.IsLoading = isLoading;
        item.Description = description;
        // The icon follows the checked state, so callers do not set it themselves.
        item.Icon = LoadSvg(isChecked ? GetOpenedIcon(action) : GetNormalIcon(action), ThemeManager.Instance.IsDark);
        _suppressItemWrite = false;
    }

    /// <summary>
    /// Returns the first checked item's action other than the excluded one, or null if none is
    /// checked; with the default null, no action is skipped.
    /// </summary>
    private PadAction? GetActiveAction(PadAction? excluding = null)
    {
        foreach (var pair in _itemActions)
        {
            if (pair.Value == excluding)
                continue;
            if (pair.Key.IsChecked)
                return pair.Value;
        }

        return null;
    }

    private FuncItemModel? FindItem(PadAction action)
    {
        // Without a match, FirstOrDefault returns a default pair whose Key is null.
        return _itemActions.FirstOrDefault(pair => pair.Value == action).Key;
    }

    private void UpdateDeviceStateForAction(PadAction? action, DeviceSubWorkState state)
    {
        // A null action does nothing, which covers _previousAction being null when no other item
        // was on.
        if (action == null)
            return;

        var synergyState = action switch
        {
            PadAction.Clone => DeviceSynergyState.PadCastClone,
            PadAction.Extend => DeviceSynergyState.PadCastExtend,
            PadAction.Share => DeviceSynergyState.PadShare,
            _ => DeviceSynergyState.None
        };

        if (synergyState != DeviceSynergyState.None)
            DeviceService.Instance.UpdateDeviceSynergyState(Device.Id, synergyState, state);
    }

    /// <summary>
    /// Only Clone and Extend project statuses map to an action; any other status gives null.
    /// </summary>
    private static PadAction? ToAction(PadCooperationProjectStatus status)
    {
        return status switch
        {
            PadCooperationProjectStatus.Clone => PadAction.Clone,
            PadCooperationProjectStatus.Extend => PadAction.Extend,
            _ => null
        };
    }

    private static string GetNormalIcon(PadAction action) => action switch
    {
        PadAction.Clone => "PadCastClone.svg",
        PadAction.Extend => "PadCastExtend.svg",
        PadAction.Share => "KeyboardMouseShare.svg",
        _ => string.Empty
    };

    private static string GetOpenedIcon(PadAction action) => action switch
    {
        PadAction.Clone => "PadCastClone_Opened.svg",
        PadAction.Extend => "PadCastExtend_Opened.svg",
        PadAction.Share => "KeyboardMouseShare_Opened.svg",
        _ => string.Empty
    };

    /// <summary>
    /// At startup, marks Clone or Extend opened if the service reports an active cooperation mode;
    /// without a connection or on any error, items keep the state built from device data.
    /// </summary>
    private async Task RefreshPadCooperationStateAsync()
    {
        if (!SmartShareService.Instance.IsConnected)
            return;

        try
        {
            var projectStatus = await SmartShareService.Instance.GetPadCooperationModeAsync(Device.Id);
            var action = ToAction(projectStatus);
            if (action == null)
                return;

            RunOnUi(() => SetPadCooperationOpened(action.Value));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces any running watcher so only one operation is timed at once.
    /// </summary>
    private void StartOperationTimeout(PadAction action, bool desired)
    {
        CancelOperationTimeout();
        var timeout = new CancellationTokenSource();
        _operationTimeout = timeout;

        _ = MonitorOperationTimeoutAsync(timeout, action, desired);
    }

    /// <summary>
    /// Waits 30 seconds; cancellation ends the watcher silently.
    /// </summary>
    private async Task MonitorOperationTimeoutAsync(CancellationTokenSource timeout, PadAction action, bool desired)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), timeout.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A watcher whose source is no longer current belongs to a finished or replaced operation
        // and must not report a failure.
        if (!ReferenceEquals(_operationTimeout, timeout))
            return;

        // Reports the same failure as a false RPC result for the same action.
        if (action is PadAction.Clone or PadAction.Extend)
        {
            var presentation = PadCooperationFailureNotificationPolicy.GetPresentation(exceptionCode: -1);
            HandleOperationFailure(action, desired, presentation.Content, showToast: false);
            PadCooperationFailureNotificationService.ShowOperationFailure(Device.Id);
        }
        else
        {
            HandleOperationFailure(
                action,
                desired,
                desired ? Strings.ControlCenter_ConnectFailed : Strings.ControlCenter_DisconnectFailed);
        }
    }

    private void CancelOperationTimeout()
    {
        // The exchange takes and clears the field in one step, so a token source is cancelled and
        // disposed by only one caller.
        var timeout = Interlocked.Exchange(ref _operationTimeout, null);
        if (timeout == null)
            return;

        timeout.Cancel();
        timeout.Dispose();
    }

    /// <summary>
    /// Only items tied to the changed flag have their visibility recomputed from the device's full
    /// feature set; items then stay disabled while an operation is pending.
    /// </summary>
    private void OnDeviceFeatureChanged(string deviceId, DeviceFeatureType feature, bool available)
    {
        if (deviceId != Device.Id)
            return;

        RunOnUi(() =>
        {
            foreach (var pair in _itemActions)
            {
                var action = pair.Value;
                if (action is PadAction.Clone or PadAction.Extend 
                    && feature.HasFlag(DeviceFeatureType.PadMirror))
                {
                    pair.Key.IsVisible = Device.Features.HasFlag(DeviceFeatureType.PadMirror);
                }
                else if (action == PadAction.Share 
                    && feature.HasFlag(DeviceFeatureType.PadShare))
                {
                    pair.Key.IsVisible = Device.Features.HasFlag(DeviceFeatureType.PadShare);
                }
            }

            SetItemsEnabled(!HasPendingOperation());
        });
    }

    protected override void OnThemeChangedCore(bool isDark)
    {
        BatteryIcon = LoadBatteryIcon(isDark);
        foreach (var pair in _itemActions)
        {
            // Icons are reloaded for the new theme while each item keeps its opened or normal
            // variant.
            pair.Key.Icon = LoadSvg(pair.Key.IsChecked ? GetOpenedIcon(pair.Value) : GetNormalIcon(pair.Value), isDark);
        }
    }

    private static ImageSource LoadSvg(string file, bool isDark)
    {
        // The icon path combines the file name with a "Dark" or "Light" theme folder.
        var path = SvgIconConverter.GetIconPath(file, isDark ? "Dark" : "Light");
        return SvgIconConverter.LoadFromPath(path);
    }

    private ImageSource LoadBatteryIcon(bool isDark)
    {
        return BatteryIconService.Load(Device.BatteryPercent, Device.IsCharging, isDark);
    }

    protected override void OnRingRequestFailed()
    {
        ShowDeviceToast(Localization.DeviceDetailText.RingFailed);
    }

    /// <summary>
    /// Cancels the watcher first so no failure is reported after disposal, then detaches the same
    /// service and item handlers that were attached and empties the item map.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CancelOperationTimeout();
        
        SmartShareService.Instance.DeviceFeatureChanged -= OnDeviceFeatureChanged;
        SmartShareService.Instance.PadShareStarting -= OnPadShareStarting;
        SmartShareService.Instance.PadShareStateChanged -= OnPadShareStateChanged;
        SmartShareService.Instance.PadShareExceptionOccurred -= OnPadShareExceptionOccurred;
        SmartShareService.Instance.PadCooperationStateChanged -= OnPadCooperationStateChanged;
        
        foreach (var (item, handler) in _itemSubscriptions)
        {
            item.PropertyChanged -= handler;
        }
        _itemSubscriptions.Clear();
        _itemActions.Clear();
        base.Dispose();
    }
}
