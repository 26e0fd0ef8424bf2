/*
 * Keeps one device-center panel's device lists in step with the shared
 * DeviceService.Instance.Devices collection, filtered by the cluster type fixed at construction.
 * Source collection changes, selected device property changes, pinned-snapshot events and runtime
 * connection events all lead to RefreshDevices. RefreshDevices rebuilds Devices in place and, for
 * the None cluster, the CommonDevices and MyDevices groups from PinnedDeviceListReconciler.
 * CheckPageState then picks the empty-state content and drives a one-minute search timer. Pinned
 * snapshots arrive asynchronously and are guarded by a generation counter and an expected account
 * id, so late results are dropped. Clicks start or stop per-cluster operations tracked in pending
 * sets with a 30-second timeout, and runtime events or that timeout settle each device's
 * ConnectState; Dispose unhooks the service events and timer the constructor hooked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Popups;
using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Resources;

namespace RenroRix.ControlCenter.ViewModels;

/// <summary>
/// 设备中心设备列表 ViewModel
/// 职责：维护设备集合、空状态刷新、设备点击处理
/// clusterType 指定该列表关注的连接类别，仅显示匹配的设备。
/// </summary>
public partial class DeviceCenterListViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// One logger is shared by every instance; instances are told apart in the logs by _instanceId.
    /// </summary>
    private static readonly AppLogger _log = AppLog.For<DeviceCenterListViewModel>();
    /// <summary>
    /// Process-wide counter; Interlocked.Increment gives each instance a distinct id even when
    /// instances are built on different threads, so the first instance gets 1, the second 2, and so
    /// on.
    /// </summary>
    private static int s_nextInstanceId;
    private readonly int _instanceId = System.Threading.Interlocked.Increment(ref s_nextInstanceId);
    /// <summary>
    /// Source devices whose PropertyChanged this instance has hooked. HashSet.Add and Remove report
    /// whether anything changed, so a device is never hooked twice and never unhooked when it was
    /// not hooked.
    /// </summary>
    private readonly HashSet<DeviceModel> _subscribedDevices = new();
    /// <summary>
    /// Ids with a connect request in flight. BeginPendingOperation clears both sets before adding,
    /// so an id is in at most one of the two at any time; the click handlers ignore clicks while an
    /// id is in either.
    /// </summary>
    private readonly HashSet<string> _pendingConnectDeviceIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pendingDisconnectDeviceIds = new(StringComparer.Ordinal);
    /// <summary>
    /// One cancellation source per pending operation, owned by this dictionary. The 30-second
    /// watcher compares its own source with the stored one by reference to learn whether its
    /// operation is still the current one.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _pendingOperationTimeouts = new(StringComparer.Ordinal);
    /// <summary>
    /// Last seen device type and icon for every live device id. Entries are overwritten on each
    /// refresh and not removed, so a pinned device that drops out of the source list can still be
    /// drawn with its old type and icon.
    /// </summary>
    private readonly Dictionary<string, PinnedDeviceVisualMetadata> _knownPinnedDeviceVisuals =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Generation captured before async pinned-snapshot work and compared when the result lands;
    /// any Invalidate in between (account change, disconnect) makes the result stale so it is
    /// discarded.
    /// </summary>
    private readonly PinnedSnapshotGeneration _pinnedSnapshotGeneration = new();
    /// <summary>
    /// Pinned list of the current account. Null means no snapshot: pin flags on devices are left
    /// untouched, IsCurrentAccountPinned falls back to IsPinned and the reconciler gets null.
    /// </summary>
    private IReadOnlyList<PinnedDeviceSnapshot>? _currentAccountPinnedDevices;
    /// <summary>
    /// Account a snapshot must belong to. It is read only while _hasExpectedPinnedAccountId is
    /// true, which separates "expect no account" (null) from "no expectation yet".
    /// </summary>
    private string? _expectedPinnedAccountId;
    private bool _hasExpectedPinnedAccountId;
    /// <summary>
    /// True while this instance writes IsPinned on source devices; OnSourceDevicePropertyChanged
    /// ignores events raised by those writes so each write does not queue another refresh.
    /// </summary>
    private bool _applyingPinnedStates;
    /// <summary>
    /// Set while a coalesced refresh is queued on the dispatcher, so a burst of property changes
    /// costs one rebuild.
    /// </summary>
    private bool _refreshRequestPending;
    /// <summary>
    /// Version of the applied snapshot; cleared together with the snapshot.
    /// </summary>
    private int? _currentAccountPinnedVersion;

    /// <summary>
    /// Visual data cached per device id for building offline pinned placeholders.
    /// </summary>
    private readonly record struct PinnedDeviceVisualMetadata(
        DeviceType DeviceType,
        ImageSource? Icon);

    /// <summary>
    /// Chosen at construction and never changed; it selects the device filter, the click behaviour
    /// and which runtime events this instance reacts to.
    /// </summary>
    public DeviceListClusterType ClusterType { get; }

    /// <summary>
    /// Flat list bound in every mode. For the None cluster it holds the common devices followed by
    /// the my-devices group; in the other modes the two group collections stay empty.
    /// </summary>
    public ObservableCollection<DeviceModel> Devices { get; } = [];
    public ObservableCollection<DeviceModel> CommonDevices { get; } = [];
    public ObservableCollection<DeviceModel> MyDevices { get; } = [];

    /// <summary>
    /// Setting this runs OnEmptyStateChanged, which notifies the derived Show* properties.
    /// </summary>
    [ObservableProperty]
    private EmptyStateType _emptyState;

    [ObservableProperty]
    private ImageSource? _emptyStateIcon;

    [ObservableProperty]
    private string _emptyStateTitle = string.Empty;

    [ObservableProperty]
    private string _emptyStateDescription = string.Empty;

    [ObservableProperty]
    private string _emptyStateActionText = string.Empty;

    /// <summary>
    /// Command behind the empty-state button; CheckPageState assigns it per state and clears it to
    /// null when devices exist.
    /// </summary>
    [ObservableProperty]
    private ICommand? _emptyStateActionCommand;

    /// <summary>
    /// True only while Devices has at least one item; set by CheckPageState.
    /// </summary>
    [ObservableProperty]
    private bool _showDeviceList = false;

    /// <summary>
    /// Any state other than None shows the empty-state panel.
    /// </summary>
    public bool ShowEmptyState => EmptyState != EmptyStateType.None;
    /// <summary>
    /// The button shows for ServiceOff, RadioOff and NoDevice; Searching offers the help link
    /// instead.
    /// </summary>
    public bool ShowEmptyStateActionButton =>
        EmptyState is EmptyStateType.ServiceOff or EmptyStateType.RadioOff or EmptyStateType.NoDevice;
    public bool ShowSearchingHelpLink => EmptyState == EmptyStateType.Searching;
    /// <summary>
    /// The None cluster uses the grouped layout and every other cluster the flat one, so when
    /// ShowDeviceList is true exactly one of the two is true.
    /// </summary>
    public bool ShowGroupedDeviceList => ShowDeviceList && ClusterType == DeviceListClusterType.None;
    public bool ShowFlatDeviceList => ShowDeviceList && ClusterType != DeviceListClusterType.None;
    /// <summary>
    /// These depend on collection counts, which raise no notification for these properties;
    /// RaiseDeviceListDisplayPropertiesChanged after each rebuild keeps the bindings current.
    /// </summary>
    public bool ShowCommonDevices => ShowGroupedDeviceList && CommonDevices.Count > 0;
    public bool ShowMyDevices => ShowGroupedDeviceList && MyDevices.Count > 0;
    /// <summary>
    /// Pin buttons appear only in the grouped None list, matching DeviceCenterPinPolicy being
    /// consulted with the cluster type in SetPinnedAsync.
    /// </summary>
    public bool ShowPinButtons => ClusterType == DeviceListClusterType.None;
    /// <summary>
    /// These five single-purpose clusters draw the connecting state solidly; None and ForLanviRa do
    /// not.
    /// </summary>
    public bool UseSolidConnectingVisual =>
        ClusterType is DeviceListClusterType.ForMiracast or
            DeviceListClusterType.ForHotSpot or
            DeviceListClusterType.ForSmartshareDesktop or
            DeviceListClusterType.ForKeyboardMouseShare or
            DeviceListClusterType.ForCameraSynthetic;
    /// <summary>
    /// Synergy state is shown only in the None and ForLanviRa lists and hidden in every other
    /// cluster.
    /// </summary>
    public bool HideSynergyState =>
        ClusterType is not (DeviceListClusterType.None or DeviceListClusterType.ForLanviRa);

    /// <summary>
    /// EmptyState 变化时同步触发依赖属性通知
    /// </summary>
    partial void OnEmptyStateChanged(EmptyStateType value)
    {
        // The generated setter notifies only EmptyState itself, so the three computed properties
        // that read it are raised here by hand.
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowEmptyStateActionButton));
        OnPropertyChanged(nameof(ShowSearchingHelpLink));
    }

    partial void OnShowDeviceListChanged(bool value)
    {
        // The grouped and flat layout flags and the group visibility flags all read
        // ShowDeviceList.
        RaiseDeviceListDisplayPropertiesChanged();
    }

    /// <summary>
    /// Both radios are assumed on until queried, so before any query (or after a failed one) an
    /// empty list shows Searching rather than RadioOff.
    /// </summary>
    private bool _wifiOpened = true;
    private bool _bluetoothOpened = true;

    /// <summary>
    /// The timer is created before the first RefreshDevices and CheckPageState, because
    /// CheckPageState may start it; the initial list is built before hooking the source collection.
    /// </summary>
    public DeviceCenterListViewModel(DeviceListClusterType clusterType = DeviceListClusterType.None)
    {
        ClusterType = clusterType;
        _log.Debug($"DeviceCenterListViewModel created: instance={_instanceId}, clusterType={ClusterType}");

        // Search timeout: after one minute of an empty list with service and radios on, the empty
        // state changes from Searching to NoDevice.
        _emptyStateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _emptyStateTimer.Tick += OnEmptyStateTimerTick;

        RefreshDevices();
        DeviceService.Instance.Devices.CollectionChanged += OnSourceDevicesChanged;
        // Hooks devices already in the source; devices added later are hooked in
        // OnSourceDevicesChanged.
        SubscribeDevicePropertyChanged(DeviceService.Instance.Devices);

        SmartShareService.Instance.WiFiStateChanged      += OnWiFiStateChanged;
        SmartShareService.Instance.BluetoothStateChanged += OnBluetoothStateChanged;
        SmartShareService.Instance.ConnectionStateChanged += OnConnectionStateChanged;
        SmartShareService.Instance.PinnedDevicesChanged += OnPinnedDevicesChanged;
        SmartShareService.Instance.PinnedAccountChanged += OnPinnedAccountChanged;
        SmartShareService.Instance.DesktopScreenShareStateChanged += OnDesktopScreenShareStateChanged;
        SmartShareService.Instance.NetCollabStateChanged += OnNetCollabStateChanged;
        SmartShareService.Instance.PadShareStarting += OnPadShareStarting;
        SmartShareService.Instance.PadShareStateChanged += OnPadShareStateChanged;
        MiracastRuntimeService.Instance.StateChanged += OnMiracastRuntimeStateChanged;
        MiracastRuntimeService.Instance.DeviceIdentityChanged += OnMiracastDeviceIdentityChanged;
        // Derives each displayed device's ConnectState from its synergy stage, so an operation
        // that was already running before this panel opened shows correctly.
        RefreshClusterConnectStates();

        // Radio state matters only for the empty-state text, so it is queried only when the list
        // is empty; the pinned snapshot is requested whenever the service is connected.
        if (SmartShareService.Instance.IsConnected)
        {
            _ = RefreshPinnedDevicesAsync();
            if (Devices.Count == 0)
            {
                _ = InitRadioState();
            }
        }

        // Chooses between the list and an empty state for the initial contents.
        CheckPageState();
    }

    private void OnSourceDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A change queued before Dispose may still arrive; a disposed instance must not touch the
        // shared devices.
        if (_disposed)
        {
            return;
        }

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // Reset carries no OldItems, so every tracked device is unhooked; ToList copies the
            // set because UnsubscribeDevicePropertyChanged removes from it while iterating.
            UnsubscribeDevicePropertyChanged(_subscribedDevices.ToList());
        }
        else
        {
            if (e.OldItems != null)
            {
                UnsubscribeDevicePropertyChanged(e.OldItems.OfType<DeviceModel>());
            }

            if (e.NewItems != null)
            {
                SubscribeDevicePropertyChanged(e.NewItems.OfType<DeviceModel>());
            }
        }

        // Subscriptions are adjusted first, then the lists are rebuilt, connect states recomputed
        // and the empty state chosen, in that order, so CheckPageState sees the new Devices count.
        RefreshDevices();
        RefreshClusterConnectStates();
        CheckPageState();
    }

    private void SubscribeDevicePropertyChanged(IEnumerable<DeviceModel> devices)
    {
        foreach (var device in devices)
        {
            if (_subscribedDevices.Add(device))
            {
                device.PropertyChanged += OnSourceDevicePropertyChanged;
            }
        }
    }

    private void UnsubscribeDevicePropertyChanged(IEnumerable<DeviceModel> devices)
    {
        foreach (var device in devices)
        {
            if (_subscribedDevices.Remove(device))
            {
                device.PropertyChanged -= OnSourceDevicePropertyChanged;
            }
        }
    }

    private void OnSourceDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Pin writes done by this instance or by DeviceService would each raise IsPinned; skipping
        // them avoids a refresh storm, and the writer refreshes once itself.
        if (_disposed || _applyingPinnedStates || DeviceService.Instance.IsApplyingPinnedStates)
        {
            return;
        }

        // Only properties that affect filtering, grouping or the synergy display trigger a
        // rebuild; other changes such as ConnectState are left to the bound item.
        if (e.PropertyName is nameof(DeviceModel.Features) or
            nameof(DeviceModel.IsPinned) or
            nameof(DeviceModel.SupportsPadShare) or
            nameof(DeviceModel.IsRecently) or
            nameof(DeviceModel.HasVisibleSynergyIcon) or
            nameof(DeviceModel.SynergyIcon) or
            nameof(DeviceModel.SynergyText))
        {
            // Coalesced and marshalled to the UI thread, since this handler may run on whatever
            // thread changed the device.
            RequestRefreshDevices();
        }
    }

    /// <summary>
    /// 初始化无线电状态
    /// </summary>
    private async Task InitRadioState()
    {
        // Without a connection the radios cannot be queried, so the page state is refreshed with
        // the current flags.
        if (!SmartShareService.Instance.IsConnected)
        {
            CheckPageState();
            return;
        }

        _log.Info("InitRadioState: starting...");

        try
        {
            // The two blocking queries run one after another on the thread pool; each await
            // resumes on the calling context, so the fields and CheckPageState are updated there.
            var wifi = await Task.Run(() => SmartShareService.Instance.GetRadioState(HwRadioType.Wifi));
            var bt   = await Task.Run(() => SmartShareService.Instance.GetRadioState(HwRadioType.Bluetooth));

            _wifiOpened      = wifi;
            _bluetoothOpened = bt;

            _log.Info($"InitRadioState: WiFi={wifi}, Bluetooth={bt}");
            CheckPageState();
        }
        catch (Exception ex)
        {
            _log.Warn("InitRadioState failed: " + AppLog.MaskMessage(ex.Message));
            // On failure both radios are treated as on, so the page shows Searching rather than
            // asking the user to turn radios on.
            _wifiOpened      = true;
            _bluetoothOpened = true;
        }
    }

    private void OnWiFiStateChanged(bool state)
    {
        // Stores the reported state and re-evaluates the empty state; when devices are listed
        // CheckPageState changes nothing visible.
        _wifiOpened = state;
        _log.Info($"WiFiStateChanged: {state}");
        CheckPageState();
    }

    private void OnBluetoothStateChanged(bool state)
    {
        _bluetoothOpened = state;
        _log.Info($"BluetoothStateChanged: {state}");
        CheckPageState();
    }

    private void OnConnectionStateChanged(bool connected)
    {
        // Connect mirrors the constructor's start-up path; disconnect drops all pinned state.
        _log.Info($"ConnectionStateChanged: {connected}");
        if (connected)
        {
            _ = RefreshPinnedDevicesAsync();
            if (Devices.Count == 0)
            {
                _ = InitRadioState();
            }
        }
        else
        {
            // Clearing the expectation and invalidating the generation means a snapshot request
            // still in flight from before the disconnect is ignored when it returns.
            _hasExpectedPinnedAccountId = false;
            _expectedPinnedAccountId = null;
            InvalidatePinnedSnapshot();
        }
        CheckPageState();
    }

    private void RefreshDevices()
    {
        // Visuals are cached before reconciliation so that a device leaving in this very refresh
        // can still give its icon to the placeholder built below.
        CacheLiveDeviceVisuals();
        // Pin flags are brought in line with the snapshot before filtering, because the reconciler
        // reads IsPinned.
        ApplyCurrentAccountPinnedStates();

        var sourceDevices = DeviceService.Instance.Devices
            .Where(ShouldIncludeDevice);
        if (ClusterType == DeviceListClusterType.ForMiracast)
        {
            // OrderByDescending is stable, so recent TVs come first and each part keeps source
            // order.
            sourceDevices = sourceDevices.OrderByDescending(d => d.IsRecently);
        }
        var filteredSourceDevices = sourceDevices.ToList();

        // Flat clusters show the filtered source as is and force both group lists empty.
        if (ClusterType != DeviceListClusterType.None)
        {
            SynchronizeDeviceCollection(Devices, filteredSourceDevices);
            SynchronizeDeviceCollection(CommonDevices, Array.Empty<DeviceModel>());
            SynchronizeDeviceCollection(MyDevices, Array.Empty<DeviceModel>());
            RaiseDeviceListDisplayPropertiesChanged();

            _log.Info($"DeviceCenter device list rebuilt: clusterType={ClusterType}, " +
                      $"sourceCount={filteredSourceDevices.Count}, displayedCount={Devices.Count}, " +
                      $"commonCount=0, myDeviceCount=0");
            return;
        }

        // Reconciles the snapshot with the filtered live devices; ids are compared with the
        // equivalence check so a device seen under a different id form still matches its pin
        // entry.
        var reconciliation = PinnedDeviceListReconciler.Reconcile(
            _currentAccountPinnedDevices,
            filteredSourceDevices,
            device => device.Id,
            device => device.IsPinned,
            device => device.CurDeviceSynergyStage.State != DeviceSynergyState.None,
            MiracastRuntimeService.Instance.AreDeviceIdsEquivalent);

        // A pin entry with no live device becomes a placeholder; ReuseOfflinePinnedDevice swaps a
        // freshly built placeholder for the equivalent one already listed so the same instance
        // stays bound between refreshes.
        var commonDevices = reconciliation.CommonDevices
            .Select(entry => ReuseOfflinePinnedDevice(entry.LiveDevice ?? CreateOfflinePinnedPlaceholder(entry.Snapshot)))
            .ToList();
        var shareableMyDevices = reconciliation.MyDevices.ToList();
        // Devices holds the common group followed by the my-devices group; for example 2 common
        // and 3 other devices give a list of 5 in that order.
        var displayedMyDevices = commonDevices.Concat(shareableMyDevices).ToList();
        SynchronizeDeviceCollection(Devices, displayedMyDevices);
        SynchronizeDeviceCollection(CommonDevices, commonDevices);
        SynchronizeDeviceCollection(MyDevices, shareableMyDevices);
        RaiseDeviceListDisplayPropertiesChanged();

        _log.Info($"DeviceCenter device groups rebuilt: " +
                  $"hasPinnedSnapshot={_currentAccountPinnedDevices is not null}, " +
                  $"sourceCount={filteredSourceDevices.Count}, displayedCount={Devices.Count}, " +
                  $"commonCount={CommonDevices.Count}, myDeviceCount={MyDevices.Count}, " +
                  $"commonDevices={DescribeDeviceIds(CommonDevices)}, " +
                  $"myDevices={DescribeDeviceIds(MyDevices)}");
    }

    /// <summary>
    /// Live devices pass through. A placeholder is matched by id equivalence against placeholders
    /// already in Devices and the older instance returned, so repeated rebuilds do not churn items.
    /// </summary>
    private DeviceModel ReuseOfflinePinnedDevice(DeviceModel device)
    {
        if (!device.IsOfflinePinnedPlaceholder)
        {
            return device;
        }

        return Devices.FirstOrDefault(existing =>
                   existing.IsOfflinePinnedPlaceholder &&
                   MiracastRuntimeService.Instance.AreDeviceIdsEquivalent(existing.Id, device.Id))
               ?? device;
    }

    /// <summary>
    /// Edits target in place to match desired without clearing it, so bound views keep selection
    /// and containers. For target [A,B,C] and desired [B,A]: index 0 finds B at 1 and moves it,
    /// giving [B,A,C]; index 1 already holds A; the trailing C is removed.
    /// </summary>
    private static void SynchronizeDeviceCollection(
        ObservableCollection<DeviceModel> target,
        IReadOnlyList<DeviceModel> desired)
    {
        for (var desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
        {
            var desiredDevice = desired[desiredIndex];
            // Same instance at the same position needs no change.
            if (desiredIndex < target.Count && ReferenceEquals(target[desiredIndex], desiredDevice))
            {
                continue;
            }

            // The search starts after desiredIndex because earlier positions are already settled.
            var existingIndex = FindDeviceIndex(target, desiredDevice, desiredIndex + 1);
            if (existingIndex >= 0)
            {
                target.Move(existingIndex, desiredIndex);
                // The moved item matched only by id equivalence; a different instance is replaced
                // by the desired one so the list holds the current objects.
                if (!ReferenceEquals(target[desiredIndex], desiredDevice))
                {
                    target[desiredIndex] = desiredDevice;
                }
            }
            else
            {
                target.Insert(desiredIndex, desiredDevice);
            }
        }

        // Whatever is left past the desired length is removed from the end.
        while (target.Count > desired.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }

    /// <summary>
    /// Returns the first index at or after startIndex whose id is equivalent to the wanted device,
    /// or -1 when none is.
    /// </summary>
    private static int FindDeviceIndex(
        IReadOnlyList<DeviceModel> devices,
        DeviceModel desiredDevice,
        int startIndex)
    {
        for (var i = startIndex; i < devices.Count; i++)
        {
            if (SmartShareService.Instance.AreMiracastDeviceIdsEquivalent(
                    devices[i].Id,
                    desiredDevice.Id))
            {
                return i;
            }
        }

        return -1;
    }

    private bool ShouldIncludeDevice(DeviceModel device)
    {
        // Per-cluster filter. ForCameraSynthetic excludes only DeviceCameraModel items with
        // IsShowCameraBall set, so a Camera item of another model type is kept. None and the
        // default arm apply the same rule: no cameras and no items from the lanvira source.
        return ClusterType switch
        {
            DeviceListClusterType.ForMiracast =>
                device.DeviceType == DeviceType.TV,

            DeviceListClusterType.ForLanviRa =>
                true,

            DeviceListClusterType.ForSmartshareDesktop =>
                device.DeviceType == DeviceType.Phone && device.HasFeature(DeviceFeatureType.Mirror),

            DeviceListClusterType.ForHotSpot =>
                device.HasFeature(DeviceFeatureType.Hotspot),

            DeviceListClusterType.ForKeyboardMouseShare =>
                device.DeviceType == DeviceType.Pad && device.HasFeature(DeviceFeatureType.PadShare),

            DeviceListClusterType.ForCameraSynthetic =>
                device.DeviceType == DeviceType.Camera && device is not DeviceCameraModel { IsShowCameraBall: true },

            DeviceListClusterType.None =>
                device.DeviceType != DeviceType.Camera && !IsLanviRaSource(device),

            _ => device.DeviceType != DeviceType.Camera && !IsLanviRaSource(device)
        };
    }

    private static bool IsLanviRaSource(DeviceModel device)
    {
        // Source is compared case-insensitively, so "LanviRa" and "lanvira" both match.
        return string.Equals(device.Source, "lanvira", StringComparison.OrdinalIgnoreCase);
    }

    private void OnDevicesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        CheckPageState();
    }

    // ===== Commands =====

    [RelayCommand]
    private async Task StartServiceAsync()
    {
        // StartServiceCommand, the ServiceOff action. Radios are queried only once the connection
        // holds; exceptions are logged and the page state recomputed.
        try
        {
            _log.Info("StartService: connecting SmartShare Host...");
            await SmartShareService.Instance.ConnectAsync();
            if (SmartShareService.Instance.IsConnected)
            {
                await InitRadioState();
            }
        }
        catch (Exception ex)
        {
            _log.Warn("StartService failed: " + AppLog.MaskMessage(ex.Message));
            CheckPageState();
        }
    }

    /// <summary>
    /// RepairRadioCommand, the RadioOff action. The repair is bounded at 10 seconds; the exception
    /// filter separates that timeout from other cancellations. The finally block re-reads the radio
    /// state whatever the outcome, which also refreshes the empty state.
    /// </summary>
    [RelayCommand]
    private async Task RepairRadio()
    {
        _log.Info("RepairRadio → RepairHwRadioAsync");
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            await SmartShareService.Instance.RepairHwRadioAsync(timeoutCts.Token);
            _log.Info("RepairRadio completed");
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            _log.Warn("RepairRadio timed out after 10s; refreshing radio state");
        }
        catch (Exception ex)
        {
            _log.Warn("RepairRadio failed: " + AppLog.MaskMessage(ex.Message));
        }
        finally
        {
            await InitRadioState();
        }
    }

    /// <summary>
    /// OpenHelpCommand, used by both the Searching and NoDevice states. Shell execution opens the
    /// page with the system's default handler; a failure is only logged.
    /// </summary>
    [RelayCommand]
    private void OpenHelp()
    {
        try
        {
            _log.Info("OpenHelp → https://support.example/pc-manager-help");
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://support.example/pc-manager-help",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _log.Warn("OpenHelp failed: " + AppLog.MaskMessage(ex.Message));
        }
    }

    private void OnPinnedDevicesChanged(PinnedDevicesSnapshot snapshot)
    {
        // The generation is captured on the raising thread before dispatch; if an account change
        // invalidates it before the UI callback runs, the snapshot is dropped.
        var requestedGeneration = _pinnedSnapshotGeneration.Capture();
        _log.Debug($"DeviceCenter pinned snapshot received: " +
                   $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                   $"version={snapshot.Version}, " +
                   $"count={snapshot.CurrentAccountDevices.Count}, " +
                   $"generation={requestedGeneration}");
        RunOnUi(() =>
        {
            var currentGeneration = _pinnedSnapshotGeneration.Current;
            if (requestedGeneration != currentGeneration)
            {
                _log.Warn($"DeviceCenter pinned snapshot ignored: stale generation, " +
                          $"requestGeneration={requestedGeneration}, currentGeneration={currentGeneration}, " +
                          $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                          $"count={snapshot.CurrentAccountDevices.Count}");
                return;
            }

            // The account check runs here and again inside ApplyPinnedSnapshot; the second check
            // covers callers that reach Apply directly.
            if (!CanApplyPinnedSnapshot(snapshot))
            {
                return;
            }

            ApplyPinnedSnapshot(snapshot);
        });
    }

    private void OnPinnedAccountChanged(string accountId)
    {
        // Invalidated at once on the raising thread, so snapshots captured before the switch are
        // already stale when their callbacks reach the UI thread.
        var generation = _pinnedSnapshotGeneration.Invalidate();
        _log.Info($"DeviceCenter pinned account changed: " +
                  $"account={(string.IsNullOrWhiteSpace(accountId) ? "none" : AppLog.MaskDeviceId(accountId))}, " +
                  $"generation={generation}");
        RunOnUi(() =>
        {
            _hasExpectedPinnedAccountId = true;
            // A blank id means no account is signed in; expectation null then rejects any snapshot
            // carrying an account id.
            _expectedPinnedAccountId = string.IsNullOrWhiteSpace(accountId) ? null : accountId;
            _currentAccountPinnedVersion = null;
            DeviceService.Instance.BeginPinnedAccountChange(accountId);
            // The generation was bumped above and DeviceService pin state is handled by
            // BeginPinnedAccountChange, so neither is repeated here; only the local snapshot is
            // dropped and the list rebuilt.
            InvalidatePinnedSnapshot(incrementGeneration: false,
                clearDeviceServicePinnedState: false);
            // With no account there is nothing to fetch; the list stays without a pinned snapshot.
            if (_expectedPinnedAccountId is not null)
            {
                _ = RefreshPinnedDevicesAsync();
            }
        });
    }

    private async Task RefreshPinnedDevicesAsync()
    {
        // Captured before the await so a result that races an invalidation can be recognised
        // afterwards.
        var generation = _pinnedSnapshotGeneration.Capture();
        _log.Debug($"DeviceCenter pinned snapshot refresh started: generation={generation}");
        try
        {
            // ConfigureAwait(false) lets the continuation run on the thread pool; the staleness
            // check there is repeated on the UI thread, because an invalidation can land between
            // the two.
            var snapshot = await SmartShareService.Instance.GetPinnedDevicesAsync()
                .ConfigureAwait(false);
            if (snapshot is null)
            {
                _log.Warn($"DeviceCenter pinned snapshot refresh returned no snapshot: " +
                          $"generation={generation}");
                return;
            }

            var currentGeneration = _pinnedSnapshotGeneration.Current;
            if (!_pinnedSnapshotGeneration.IsCurrent(generation))
            {
                _log.Warn($"DeviceCenter pinned snapshot refresh ignored: stale generation, " +
                          $"requestGeneration={generation}, currentGeneration={currentGeneration}, " +
                          $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                          $"count={snapshot.CurrentAccountDevices.Count}");
                return;
            }

            _log.Debug($"DeviceCenter pinned snapshot refresh received: " +
                       $"generation={generation}, " +
                       $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                       $"count={snapshot.CurrentAccountDevices.Count}");
            RunOnUi(() =>
            {
                var uiGeneration = _pinnedSnapshotGeneration.Current;
                if (_pinnedSnapshotGeneration.IsCurrent(generation))
                {
                    ApplyPinnedSnapshot(snapshot);
                }
                else
                {
                    _log.Warn($"DeviceCenter pinned snapshot refresh ignored on UI thread: " +
                              $"requestGeneration={generation}, currentGeneration={uiGeneration}");
                }
            });
        }
        catch (Exception ex)
        {
            // Failures only log; the previous pinned state stays in place.
            _log.Warn($"Refresh pinned devices failed: generation={generation}, " +
                      $"error={ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    private bool CanApplyPinnedSnapshot(PinnedDevicesSnapshot snapshot)
    {
        // Accepts when no account is expected yet or the ids match ordinally. With expectation
        // null, a snapshot whose account id is also null is accepted, while one with any id is
        // rejected.
        if (!_hasExpectedPinnedAccountId ||
            string.Equals(snapshot.CurrentAccountId, _expectedPinnedAccountId, StringComparison.Ordinal))
        {
            return true;
        }

        _log.Warn($"Ignored pinned devices snapshot for a stale account: " +
                  $"expectedAccount={(_expectedPinnedAccountId is null ? "none" : AppLog.MaskDeviceId(_expectedPinnedAccountId))}, " +
                  $"receivedAccount={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                  $"generation={_pinnedSnapshotGeneration.Current}, " +
                  $"count={snapshot.CurrentAccountDevices.Count}");
        return false;
    }

    private void ApplyPinnedSnapshot(PinnedDevicesSnapshot snapshot)
    {
        if (!CanApplyPinnedSnapshot(snapshot))
        {
            return;
        }

        // DeviceService decides whether the snapshot replaces its pin state; when it refuses,
        // nothing in this instance changes.
        if (!DeviceService.Instance.TryApplyPinnedDevices(
                snapshot,
                SmartShareService.Instance.AreMiracastDeviceIdsEquivalent))
        {
            _log.Warn($"DeviceCenter pinned snapshot ignored by state store: " +
                      $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                      $"version={snapshot.Version}, " +
                      $"generation={_pinnedSnapshotGeneration.Current}");
            return;
        }

        // The applied snapshot's account becomes the expected one, so later snapshots for another
        // account are ignored until a PinnedAccountChanged resets it.
        _hasExpectedPinnedAccountId = true;
        _expectedPinnedAccountId = snapshot.CurrentAccountId;
        _currentAccountPinnedVersion = snapshot.Version;
        _currentAccountPinnedDevices = snapshot.CurrentAccountDevices;
        RefreshDevices();
        CheckPageState();

        _log.Info($"DeviceCenter pinned snapshot applied: " +
                  $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                  $"version={snapshot.Version}, " +
                  $"count={snapshot.CurrentAccountDevices.Count}, " +
                  $"generation={_pinnedSnapshotGeneration.Current}, " +
                  $"commonCount={CommonDevices.Count}, myDeviceCount={MyDevices.Count}");
    }

    /// <summary>
    /// Defaults bump the generation and clear DeviceService pins; OnPinnedAccountChanged turns both
    /// off because it has done those steps already.
    /// </summary>
    private void InvalidatePinnedSnapshot(
        bool incrementGeneration = true,
        bool clearDeviceServicePinnedState = true)
    {
        if (incrementGeneration)
        {
            _pinnedSnapshotGeneration.Invalidate();
        }
        _currentAccountPinnedDevices = null;
        _currentAccountPinnedVersion = null;
        if (clearDeviceServicePinnedState)
        {
            try
            {
                // The flag mutes the IsPinned notifications ClearPinnedDevices raises; the finally
                // resets it even if the clear throws, and one RefreshDevices follows.
                _applyingPinnedStates = true;
                DeviceService.Instance.ClearPinnedDevices();
            }
            finally
            {
                _applyingPinnedStates = false;
            }
        }
        RefreshDevices();
        CheckPageState();
    }

    /// <summary>
    /// AllowConcurrentExecutions = false keeps the command disabled while a request runs, so a
    /// double click cannot toggle twice. The target is the inverse of the current account's pin
    /// state for the device.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SetPinnedAsync(DeviceModel? device)
    {
        if (device == null || !DeviceCenterPinPolicy.CanPin(ClusterType, device.DeviceType))
        {
            return;
        }

        var desired = !IsCurrentAccountPinned(device);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // ConfigureAwait(true) resumes on the UI context. This method sets no local pin state
            // itself; a rejection only logs, and an exception re-fetches the pinned snapshot so
            // the list matches the snapshot source.
            if (!await SmartShareService.Instance.SetDevicePinnedAsync(device.Id, desired)
                    .ConfigureAwait(true))
            {
                _log.Warn($"DeviceCenter set pinned rejected: device={AppLog.MaskDeviceId(device.Id)}, " +
                          $"desired={desired}, elapsed={stopwatch.ElapsedMilliseconds}ms");
                return;
            }
            _log.Info($"DeviceCenter set pinned confirmed: device={AppLog.MaskDeviceId(device.Id)}, " +
                      $"pinned={desired}, elapsed={stopwatch.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            _log.Warn($"DeviceCenter set pinned failed: device={AppLog.MaskDeviceId(device.Id)}, " +
                      $"desired={desired}, elapsed={stopwatch.ElapsedMilliseconds}ms, " +
                      $"error={AppLog.MaskMessage(ex.Message)}");
            await RefreshPinnedDevicesAsync().ConfigureAwait(true);
        }
    }

    private void ApplyCurrentAccountPinnedStates()
    {
        // Without a snapshot the devices' own IsPinned values are left as they are.
        if (_currentAccountPinnedDevices is null)
        {
            return;
        }

        // Every source device, not just the displayed ones, gets IsPinned set to whether any
        // snapshot entry has an equivalent id; the suppression wrapper and the flag keep these
        // writes from triggering refreshes. Cost is devices times pinned entries.
        DeviceService.Instance.RunWithPinnedStateNotificationsSuppressed(() =>
        {
            try
            {
                _applyingPinnedStates = true;
                foreach (var device in DeviceService.Instance.Devices)
                {
                    var isPinned = _currentAccountPinnedDevices.Any(pinnedDevice =>
                        MiracastRuntimeService.Instance.AreDeviceIdsEquivalent(
                            pinnedDevice.DeviceId,
                            device.Id));
                    // Writing only on change avoids notifications for devices whose state already
                    // matches.
                    if (device.IsPinned != isPinned)
                    {
                        device.IsPinned = isPinned;
                    }
                }
            }
            finally
            {
                _applyingPinnedStates = false;
            }
        });
    }

    private void RequestRefreshDevices()
    {
        if (_disposed)
        {
            return;
        }

        // No application, or a dispatcher shutting down, means there is no UI left to refresh.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        // Calls from other threads re-enter on the UI thread so the pending flag is read and
        // written only there.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(RequestRefreshDevices));
            return;
        }

        // Coalesces: if five devices change Features before the queued work runs, the later four
        // calls return here and one rebuild covers all of them.
        if (_refreshRequestPending)
        {
            return;
        }

        _refreshRequestPending = true;
        // DataBind priority runs the rebuild after higher-priority dispatcher work already queued.
        dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
        {
            // Cleared before rebuilding so a change raised during the rebuild queues a fresh one.
            _refreshRequestPending = false;
            if (_disposed)
            {
                return;
            }

            RefreshDevices();
            CheckPageState();
        }));
    }

    private bool IsCurrentAccountPinned(DeviceModel device)
    {
        // Without a snapshot the device's own flag decides.
        if (_currentAccountPinnedDevices is null)
        {
            return device.IsPinned;
        }

        return _currentAccountPinnedDevices.Any(pinned =>
            SmartShareService.Instance.AreMiracastDeviceIdsEquivalent(
                pinned.DeviceId,
                device.Id));
    }

    private void CacheLiveDeviceVisuals()
    {
        // Keyed by exact id; TryGetKnownPinnedDeviceVisual adds the equivalence lookup.
        foreach (var device in DeviceService.Instance.Devices)
        {
            _knownPinnedDeviceVisuals[device.Id] = new PinnedDeviceVisualMetadata(
                device.DeviceType,
                device.Icon);
        }
    }

    private DeviceModel CreateOfflinePinnedPlaceholder(PinnedDeviceSnapshot pinnedDevice)
    {
        // Type comes from the snapshot code, then the cached type, then More. Icon comes from the
        // type's icon, then the cached icon, then the generic logo, or stays null when none loads.
        // A blank name falls back to the id.
        var hasKnownVisual = TryGetKnownPinnedDeviceVisual(
            pinnedDevice.DeviceId,
            out var knownVisual);
        var deviceType = ResolveOfflinePinnedDeviceType(
            pinnedDevice.DeviceType,
            hasKnownVisual ? knownVisual.DeviceType : null);
        var deviceTypeIcon = DeviceModel.LoadIconForType(deviceType);

        // Marked disconnected, pinned and as a placeholder; DeviceClick ignores placeholders.
        var placeholder = new DeviceModel
        {
            Id = pinnedDevice.DeviceId,
            Name = string.IsNullOrWhiteSpace(pinnedDevice.Name)
                ? pinnedDevice.DeviceId
                : pinnedDevice.Name,
            DeviceType = deviceType,
            Icon = deviceTypeIcon ?? (hasKnownVisual ? knownVisual.Icon : null)
                   ?? LoadGenericPinnedDeviceIcon(),
            ConnectState = DeviceConnectState.Disconnected,
            StatusText = string.Empty,
            IsConnected = false,
            IsPinned = true,
            IsOfflinePinnedPlaceholder = true
        };
        return placeholder;
    }

    private static DeviceType ResolveOfflinePinnedDeviceType(
        int? snapshotDeviceType,
        DeviceType? knownDeviceType)
    {
        // Codes 1 to 6 map to the listed types; any other value or null falls back. For example a
        // code of 9 with a cached Pad gives Pad, and null with nothing cached gives More.
        var deviceType = snapshotDeviceType switch
        {
            1 => DeviceType.Phone,
            2 => DeviceType.Pad,
            3 => DeviceType.Car,
            4 => DeviceType.TV,
            5 => DeviceType.Earphone,
            6 => DeviceType.Camera,
            _ => (DeviceType?)null
        };
        return deviceType ?? knownDeviceType ?? DeviceType.More;
    }

    private bool TryGetKnownPinnedDeviceVisual(
        string deviceId,
        out PinnedDeviceVisualMetadata visual)
    {
        // Exact id first; the linear scan below runs only on a miss.
        if (_knownPinnedDeviceVisuals.TryGetValue(deviceId, out visual))
        {
            return true;
        }

        // Takes the first cache entry whose id is equivalent, in dictionary enumeration order.
        foreach (var (knownId, candidateVisual) in _knownPinnedDeviceVisuals)
        {
            if (MiracastRuntimeService.Instance.AreDeviceIdsEquivalent(deviceId, knownId))
            {
                visual = candidateVisual;
                return true;
            }
        }

        // default keeps the out parameter assigned on the miss path.
        visual = default;
        return false;
    }

    private static ImageSource? LoadGenericPinnedDeviceIcon()
    {
        // Returns null when the icon file is missing, leaving the placeholder without an icon.
        var path = SvgIconConverter.GetIconPath("deviceCenterLogo.svg");
        return File.Exists(path)
            ? SvgIconConverter.LoadFromPath(path)
            : null;
    }

    /// <summary>
    /// Raised only by the default (None or ForLanviRa) click branch for non-camera devices.
    /// </summary>
    public event Action<DeviceModel>? DeviceDetailRequested;

    [RelayCommand]
    private async Task DeviceClick(DeviceModel? device)
    {
        // Placeholders stand for devices that are not present, so nothing can be started on them.
        if (device == null || device.IsOfflinePinnedPlaceholder)
        {
            return;
        }

        _log.Info($"DeviceClick: name={AppLog.MaskMessage(device.Name)}, " +
                  $"id={AppLog.MaskDeviceId(device.Id)}, clusterType={ClusterType}");

        // Each cluster has its own handler; the default branch opens information rather than
        // starting an operation.
        switch (ClusterType)
        {
            case DeviceListClusterType.ForMiracast:
                await HandleMiracastClick(device);
                break;

            case DeviceListClusterType.ForHotSpot:
                await HandleHotSpotClick(device);
                break;

            case DeviceListClusterType.ForSmartshareDesktop:
                await HandleSmartshareDesktopClick(device);
                break;

            case DeviceListClusterType.ForKeyboardMouseShare:
                await HandleKeyboardMouseShareClick(device);
                break;

            case DeviceListClusterType.ForCameraSynthetic:
                await HandleCameraSyntheticClick(device);
                break;

            default:
                // 设备中心：Camera 类型显示合作摄像头设备信息，其他类型打开详情弹窗
                if (device.DeviceType == DeviceType.Camera)
                {
                    PopWindowRouter.Instance.Handle(PopupType.CameraInfo);
                }
                else
                {
                    DeviceDetailRequested?.Invoke(device);
                }
                break;
        }
    }

    private async Task HandleMiracastClick(DeviceModel device)
    {
        try
        {
            // Connected stops projection, RequestConnect cancels the attempt, Disconnected or
            // Error starts one; any other state does nothing. No pending operation is begun here;
            // Miracast runtime events complete pending entries.
            switch (device.ConnectState)
            {
                case DeviceConnectState.Connected:
                    _log.Info($"StopMiracast: name={AppLog.MaskMessage(device.Name)}");
                    await MiracastRuntimeService.Instance.StopAsync(device.Id);
                    break;

                case DeviceConnectState.RequestConnect:
                    _log.Info($"CancelMiracast: name={AppLog.MaskMessage(device.Name)}");
                    await MiracastRuntimeService.Instance.CancelAsync(device.Id);
                    break;

                case DeviceConnectState.Disconnected:
                case DeviceConnectState.Error:
                    await StartMiracastWithLastModeAsync(device);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Error($"HandleMiracastClick failed: {AppLog.MaskMessage(ex.Message)}", ex);
        }
    }

    private async Task StartMiracastWithLastModeAsync(DeviceModel device)
    {
        // The policy maps the device's last projection mode to an action; clone and extend start
        // directly, the other actions open a popup.
        var action = MiracastListClickPolicy.Resolve(device.LastMiracastMode);
        _log.Info($"StartMiracast: name={AppLog.MaskMessage(device.Name)}, " +
                  $"lastMode={device.LastMiracastMode}, action={action}");
        switch (action)
        {
            case MiracastListClickAction.StartClone:
                await MiracastRuntimeService.Instance.StartOrSwitchAsync(
                    device.Id,
                    MiracastProjectionMode.Clone);
                break;

            case MiracastListClickAction.StartExtend:
                await MiracastRuntimeService.Instance.StartOrSwitchAsync(
                    device.Id,
                    MiracastProjectionMode.Extend);
                break;

            case MiracastListClickAction.ShowWindowSelector:
                // The popup receives a JSON element of the form { deviceId: <id> } so it knows
                // which device to project to.
                var miracastWindowParam = System.Text.Json.JsonSerializer.SerializeToElement(new
                {
                    deviceId = device.Id
                });
                PopWindowRouter.Instance.Handle(PopupType.MiracastWindowSelect, miracastWindowParam);
                break;

            default:
                var param = System.Text.Json.JsonSerializer.SerializeToElement(new
                {
                    deviceId = device.Id
                });
                PopWindowRouter.Instance.Handle(PopupType.MiracastMode, param);
                break;
        }
    }

    private void OnDesktopScreenShareStateChanged(string deviceId, DesktopShareRuntimeState state)
    {
        // Only the desktop-share cluster tracks this state; other instances ignore it.
        if (ClusterType != DeviceListClusterType.ForSmartshareDesktop)
        {
            return;
        }

        RunOnUi(() =>
        {
            // Events for devices not in this list are ignored.
            var device = Devices.FirstOrDefault(item => item.Id == deviceId);
            if (device == null)
            {
                return;
            }

            switch (state)
            {
                case DesktopShareRuntimeState.Connecting:
                    // EnsurePendingOperation keeps an existing connect timer running rather than
                    // restarting its 30 seconds.
                    EnsurePendingOperation(deviceId, connecting: true);
                    SetDeviceConnectState(device, DeviceConnectState.RequestConnect, Strings.DeviceCenter_Connecting);
                    break;

                case DesktopShareRuntimeState.Opened:
                    CompletePendingOperation(deviceId);
                    SetDeviceConnectState(device, DeviceConnectState.Connected, string.Empty);
                    break;

                case DesktopShareRuntimeState.Closed:
                    // The pending sets are read before CompletePendingOperation clears them.
                    // Closed while a connect was pending means the open failed and shows Error
                    // with a retry hint; any other close is a plain Disconnected.
                    var wasConnecting = _pendingConnectDeviceIds.Contains(deviceId);
                    var wasDisconnecting = _pendingDisconnectDeviceIds.Contains(deviceId);
                    CompletePendingOperation(deviceId);
                    SetDeviceConnectState(
                        device,
                        wasConnecting && !wasDisconnecting ? DeviceConnectState.Error : DeviceConnectState.Disconnected,
                        wasConnecting && !wasDisconnecting ? Strings.DeviceCenter_ConnectFailedRetry : string.Empty);
                    break;
            }
        });
    }

    private void OnMiracastRuntimeStateChanged(MiracastStateChange change)
    {
        // Only the Miracast cluster reacts; an event with no id cannot be matched to a device.
        if (ClusterType != DeviceListClusterType.ForMiracast ||
            string.IsNullOrWhiteSpace(change.DeviceId))
        {
            return;
        }

        RunOnUi(() =>
        {
            // Exact id first, then the equivalence check, since the runtime may report the device
            // under another id form.
            var device = Devices.FirstOrDefault(item => item.Id == change.DeviceId);
            if (device is null && !string.IsNullOrWhiteSpace(change.DeviceId))
            {
                device = Devices.FirstOrDefault(item =>
                    MiracastRuntimeService.Instance.AreDeviceIdsEquivalent(
                        item.Id,
                        change.DeviceId));
            }
            // Pending operations are keyed by list ids, so the matched device's id is used when
            // one was found.
            var stateTargetDeviceId = device?.Id ?? change.DeviceId;
            switch (change.State)
            {
                // Intermediate states change nothing here; the watcher keeps running.
                case MiracastRuntimeState.Connecting:
                case MiracastRuntimeState.Verifying:
                    break;

                case MiracastRuntimeState.Connected:
                    // Terminal states for a device not in this list are ignored, except Failed
                    // below.
                    if (device is null)
                    {
                        return;
                    }
                    CompletePendingOperation(stateTargetDeviceId);
                    break;

                case MiracastRuntimeState.Disconnecting:
                    break;

                // Failed clears the pending entry under the raw id and, when it differs, under the
                // matched list id, so no timer survives under either id.
                case MiracastRuntimeState.Failed:
                    CompletePendingOperation(change.DeviceId);
                    if (stateTargetDeviceId != change.DeviceId)
                    {
                        CompletePendingOperation(stateTargetDeviceId);
                    }
                    break;

                case MiracastRuntimeState.Rejected:
                    if (device is null)
                    {
                        return;
                    }
                    CompletePendingOperation(stateTargetDeviceId);
                    break;

                case MiracastRuntimeState.Disconnected:
                    if (device is null)
                    {
                        return;
                    }
                    CompletePendingOperation(stateTargetDeviceId);
                    break;

                case MiracastRuntimeState.Canceled:
                    if (device is null)
                    {
                        return;
                    }
                    CompletePendingOperation(stateTargetDeviceId);
                    break;
            }
        });
    }

    /// <summary>
    /// An identity change can alter which ids count as equivalent, so pin flags, lists and page
    /// state are recomputed on the UI thread.
    /// </summary>
    private void OnMiracastDeviceIdentityChanged(MiracastDeviceIdentityChange _)
    {
        RunOnUi(() =>
        {
            ApplyCurrentAccountPinnedStates();
            RefreshDevices();
            CheckPageState();
        });
    }

    private void OnPadShareStarting(string deviceId)
    {
        // Only the keyboard-and-mouse cluster reacts; events without an id are ignored.
        if (ClusterType != DeviceListClusterType.ForKeyboardMouseShare ||
            string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        RunOnUi(() =>
        {
            var device = Devices.FirstOrDefault(item => item.Id == deviceId);
            if (device == null)
            {
                return;
            }

            // Starts the timeout if no connect is pending yet, marks PadShare as Opening and shows
            // connecting, covering starts begun outside this list.
            EnsurePendingOperation(deviceId, connecting: true);
            DeviceService.Instance.UpdateDeviceSynergyState(deviceId,
                DeviceSynergyState.PadShare, DeviceSubWorkState.Opening);
            SetDeviceConnectState(device, DeviceConnectState.RequestConnect, Strings.DeviceCenter_Connecting);
        });
    }

    private void OnPadShareStateChanged(string deviceId, bool opened)
    {
        if (ClusterType != DeviceListClusterType.ForKeyboardMouseShare ||
            string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        RunOnUi(() =>
        {
            var device = Devices.FirstOrDefault(item => item.Id == deviceId);
            if (device == null)
            {
                return;
            }

            // Read before CompletePendingOperation clears the sets.
            var wasConnecting = _pendingConnectDeviceIds.Contains(deviceId);
            var wasDisconnecting = _pendingDisconnectDeviceIds.Contains(deviceId);
            CompletePendingOperation(deviceId);

            // Opened marks PadShare Opened and the device Connected; closing returns PadShare to
            // Normal and shows Error only when a connect had been pending.
            if (opened)
            {
                DeviceService.Instance.UpdateDeviceSynergyState(deviceId,
                    DeviceSynergyState.PadShare, DeviceSubWorkState.Opened);
                SetDeviceConnectState(device, DeviceConnectState.Connected, string.Empty);
            }
            else
            {
                DeviceService.Instance.UpdateDeviceSynergyState(deviceId,
                    DeviceSynergyState.PadShare, DeviceSubWorkState.Normal);
                SetDeviceConnectState(
                    device,
                    wasConnecting && !wasDisconnecting ? DeviceConnectState.Error : DeviceConnectState.Disconnected,
                    wasConnecting && !wasDisconnecting ? Strings.DeviceCenter_ConnectFailedRetry : string.Empty);
            }
        });
    }

    private void OnNetCollabStateChanged(NetCollabStateChange change)
    {
        // Only the hotspot cluster reacts to network-collaboration events.
        if (ClusterType != DeviceListClusterType.ForHotSpot)
        {
            return;
        }

        RunOnUi(() =>
        {
            // An event without a device id resets every listed device to Disconnected and clears
            // all their pending operations.
            if (string.IsNullOrWhiteSpace(change.DeviceId))
            {
                foreach (var item in Devices)
                {
                    CompletePendingOperation(item.Id);
                    SetDeviceConnectState(item, DeviceConnectState.Disconnected, string.Empty);
                }
                return;
            }

            var device = Devices.FirstOrDefault(item => item.Id == change.DeviceId);
            if (device == null)
            {
                return;
            }

            switch (change.State)
            {
                // Every step before Connected keeps one connect operation pending and shows
                // connecting; the 30-second timer starts at the first of them and is not restarted
                // by later ones.
                case NetCollabRuntimeState.AutoConnect:
                case NetCollabRuntimeState.Connecting:
                case NetCollabRuntimeState.ChannelConnected:
                case NetCollabRuntimeState.PasswordReceived:
                    EnsurePendingOperation(change.DeviceId, connecting: true);
                    SetDeviceConnectState(device, DeviceConnectState.RequestConnect, Strings.DeviceCenter_Connecting);
                    break;

                case NetCollabRuntimeState.Connected:
                    CompletePendingOperation(change.DeviceId);
                    SetDeviceConnectState(device, DeviceConnectState.Connected, string.Empty);
                    break;

                case NetCollabRuntimeState.Disconnected:
                    // A Disconnected event during a pending connect is ignored so the attempt can
                    // continue; ConnectFailed or the timeout ends it.
                    if (!_pendingConnectDeviceIds.Contains(change.DeviceId))
                    {
                        CompletePendingOperation(change.DeviceId);
                        SetDeviceConnectState(device, DeviceConnectState.Disconnected, string.Empty);
                    }
                    break;

                case NetCollabRuntimeState.ConnectFailed:
                    CompletePendingOperation(change.DeviceId);
                    SetDeviceConnectState(device, DeviceConnectState.Error, Strings.DeviceCenter_ConnectFailedRetry);
                    break;

                // Only a pending disconnect with its timer is recorded; the visible state stays
                // Connected until the outcome arrives.
                case NetCollabRuntimeState.Disconnecting:
                    EnsurePendingOperation(change.DeviceId, connecting: false);
                    break;

                case NetCollabRuntimeState.DisconnectFailed:
                    CompletePendingOperation(change.DeviceId);
                    // The device stays Connected with a disconnect-failed message.
                    SetDeviceConnectState(device, DeviceConnectState.Connected, Strings.ControlCenter_DisconnectFailed);
                    break;
            }
        });
    }

    private void RefreshClusterConnectStates()
    {
        // These clusters have no per-device operation, so every listed device shows Disconnected.
        if (ClusterType == DeviceListClusterType.None ||
            ClusterType == DeviceListClusterType.ForLanviRa)
        {
            foreach (var device in Devices)
            {
                SetDeviceConnectState(device, DeviceConnectState.Disconnected, string.Empty);
            }
            return;
        }

        foreach (var device in Devices)
        {
            // Reads the sub-work state of the synergy kind this cluster controls.
            var subWork = ResolveClusterSubWorkState(device);
            switch (subWork)
            {
                case DeviceSubWorkState.Opening:
                    // The Miracast cluster shows connecting without starting a timeout here.
                    if (ClusterType != DeviceListClusterType.ForMiracast)
                    {
                        EnsurePendingOperation(device.Id, connecting: true);
                    }
                    SetDeviceConnectState(device, DeviceConnectState.RequestConnect, Strings.DeviceCenter_Connecting);
                    break;

                case DeviceSubWorkState.Opened:
                    CompletePendingOperation(device.Id);
                    SetDeviceConnectState(device, DeviceConnectState.Connected, string.Empty);
                    break;

                case DeviceSubWorkState.Failed:
                    CompletePendingOperation(device.Id);
                    SetDeviceConnectState(device, DeviceConnectState.Error, Strings.DeviceCenter_ConnectFailedRetry);
                    break;

                // Any other sub-work state clears a pending operation and shows Disconnected.
                default:
                    CompletePendingOperation(device.Id);
                    SetDeviceConnectState(device, DeviceConnectState.Disconnected, string.Empty);
                    break;
            }
        }
    }

    private DeviceSubWorkState ResolveClusterSubWorkState(DeviceModel device)
    {
        // Each cluster reads the sub-work state of its own synergy kind; Miracast goes through
        // MiracastStateResolver, and None or ForLanviRa give Normal.
        return ClusterType switch
        {
            DeviceListClusterType.ForSmartshareDesktop =>
                device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.PhoneScreen),

            DeviceListClusterType.ForHotSpot =>
                device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.NetCollab),

            DeviceListClusterType.ForKeyboardMouseShare =>
                device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.PadShare),

            DeviceListClusterType.ForMiracast =>
                MiracastStateResolver.ResolveSubWorkState(device.CurDeviceSynergyStage),

            DeviceListClusterType.ForCameraSynthetic =>
                device.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.CameraSynthesis),

            _ => DeviceSubWorkState.Normal
        };
    }

    private static void SetDeviceConnectState(DeviceModel device, DeviceConnectState state, string statusText)
    {
        // State and status text are set together so a stale failure message never stays beside a
        // new state.
        device.ConnectState = state;
        device.StatusText = statusText;
    }

    private void BeginPendingOperation(string deviceId, bool connecting)
    {
        // Completing first cancels any earlier timer for the id and removes it from both sets, so
        // the new operation starts a full fresh 30 seconds.
        CompletePendingOperation(deviceId);
        if (connecting)
        {
            _pendingConnectDeviceIds.Add(deviceId);
        }
        else
        {
            _pendingDisconnectDeviceIds.Add(deviceId);
        }

        // A new source per operation; its identity is what the watcher checks before acting.
        var timeout = new CancellationTokenSource();
        _pendingOperationTimeouts[deviceId] = timeout;
        _ = MonitorPendingOperationAsync(deviceId, connecting, timeout);
    }

    private void EnsurePendingOperation(string deviceId, bool connecting)
    {
        // Returns without change when an operation in the same direction is already pending with
        // its timer; otherwise it begins one, which also replaces an operation in the other
        // direction.
        var pending = connecting
            ? _pendingConnectDeviceIds
            : _pendingDisconnectDeviceIds;
        if (pending.Contains(deviceId) && _pendingOperationTimeouts.ContainsKey(deviceId))
        {
            return;
        }

        BeginPendingOperation(deviceId, connecting);
    }

    private void CompletePendingOperation(string deviceId)
    {
        // Removing an id that is not pending does nothing, so this can be called on every terminal
        // event.
        _pendingConnectDeviceIds.Remove(deviceId);
        _pendingDisconnectDeviceIds.Remove(deviceId);
        if (_pendingOperationTimeouts.Remove(deviceId, out var timeout))
        {
            // Cancelling wakes the watcher's delay with OperationCanceledException, so it returns
            // without touching the device.
            timeout.Cancel();
            timeout.Dispose();
        }
    }

    private async Task MonitorPendingOperationAsync(
        string deviceId,
        bool connecting,
        CancellationTokenSource timeout)
    {
        try
        {
            // The 30-second deadline for any pending connect or disconnect.
            await Task.Delay(TimeSpan.FromSeconds(30), timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the operation finished or was replaced; nothing to do.
            return;
        }

        RunOnUi(() =>
        {
            // The entry may have been completed or replaced between the delay ending and this
            // callback running on the UI thread; only the exact same source counts as still
            // current.
            if (!_pendingOperationTimeouts.TryGetValue(deviceId, out var current) ||
                !ReferenceEquals(current, timeout))
            {
                return;
            }

            _pendingOperationTimeouts.Remove(deviceId);
            _pendingConnectDeviceIds.Remove(deviceId);
            _pendingDisconnectDeviceIds.Remove(deviceId);
            // The entry is removed, so no other path will dispose this source.
            timeout.Dispose();

            var device = Devices.FirstOrDefault(item => item.Id == deviceId);
            if (device == null)
            {
                return;
            }

            // A timed-out connect shows Error with a retry hint, and the hotspot, desktop-share
            // and keyboard-and-mouse clusters also return their synergy kind to Normal. For
            // example, connecting at 0 s with no outcome by 30 s leaves the device in Error.
            if (connecting)
            {
                switch (ClusterType)
                {
                    case DeviceListClusterType.ForHotSpot:
                        DeviceService.Instance.UpdateDeviceSynergyState(deviceId,
                            DeviceSynergyState.NetCollab, DeviceSubWorkState.Normal);
                        SetDeviceConnectState(device, DeviceConnectState.Error,
                            Strings.DeviceCenter_ConnectFailedRetry);
                        break;

                    case DeviceListClusterType.ForSmartshareDesktop:
                        DeviceService.Instance.UpdateDeviceSynergyState(deviceId,
                            DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Normal);
                        SetDeviceConnectState(device, DeviceConnectState.Error,
                            Strings.DeviceCenter_ConnectFailedRetry);
                        break;

                    case DeviceListClusterType.ForKeyboardMouseShare:
                        DeviceService.Instance.UpdateDeviceSynergyState(deviceId,
                            DeviceSynergyState.PadShare, DeviceSubWorkState.Normal);
                        SetDeviceConnectState(device, DeviceConnectState.Error,
                            Strings.DeviceCenter_ConnectFailedRetry);
                        break;

                    case DeviceListClusterType.ForMiracast:
                        SetDeviceConnectState(device, DeviceConnectState.Error,
                            Strings.DeviceCenter_ConnectFailedRetry);
                        break;

                    default:
                        SetDeviceConnectState(device, DeviceConnectState.Error,
                            Strings.DeviceCenter_ConnectFailedRetry);
                        break;
                }
            }
            else
            {
                // A timed-out disconnect leaves the device Connected with a disconnect-failed
                // message.
                SetDeviceConnectState(device, DeviceConnectState.Connected,
                    Strings.ControlCenter_DisconnectFailed);
            }
        });
    }

    private static void RunOnUi(Action action)
    {
        // Work posted after shutdown has begun is dropped, so a late callback cannot reach a UI
        // that is going away.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        // On the UI thread the action runs at once and in order; from other threads it is queued
        // and runs later.
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }

    private async Task HandleHotSpotClick(DeviceModel device)
    {
        // Clicks while a connect or disconnect is pending are ignored.
        if (_pendingConnectDeviceIds.Contains(device.Id) ||
            _pendingDisconnectDeviceIds.Contains(device.Id))
        {
            _log.Info($"HandleHotSpotClick ignored while operation pending: {AppLog.MaskDeviceId(device.Id)}");
            return;
        }

        try
        {
            if (device.ConnectState != DeviceConnectState.Connected)
            {
                _log.Info($"StartHotSpot: name={AppLog.MaskMessage(device.Name)}");
                // The pending operation, connecting visual and Opening state are set before the
                // await, so the device already shows progress while the request is sent.
                BeginPendingOperation(device.Id, connecting: true);
                SetDeviceConnectState(device, DeviceConnectState.RequestConnect, Strings.DeviceCenter_Connecting);
                DeviceService.Instance.UpdateDeviceSynergyState(device.Id,
                    DeviceSynergyState.NetCollab, DeviceSubWorkState.Opening);
                // True means the request was accepted; the final state comes from NetCollab events
                // or the 30-second timeout. False rolls everything back to Error.
                var accepted = await SmartShareService.Instance.ConnectNetCollabAsync(device.Id);
                if (!accepted)
                {
                    CompletePendingOperation(device.Id);
                    DeviceService.Instance.UpdateDeviceSynergyState(device.Id,
                        DeviceSynergyState.NetCollab, DeviceSubWorkState.Normal);
                    SetDeviceConnectState(device, DeviceConnectState.Error,
                        Strings.DeviceCenter_ConnectFailedRetry);
                }
            }
            else
            {
                _log.Info($"StopHotSpot: name={AppLog.MaskMessage(device.Name)}");
                // Disconnect starts a pending operation but keeps the device shown as Connected
                // until the outcome arrives.
                BeginPendingOperation(device.Id, connecting: false);
                var accepted = await SmartShareService.Instance.DisconnectNetCollabAsync(device.Id);
                if (!accepted)
                {
                    CompletePendingOperation(device.Id);
                    SetDeviceConnectState(device, DeviceConnectState.Connected,
                        Strings.ControlCenter_DisconnectFailed);
                }
            }
        }
        catch (Exception ex)
        {
            // Read before CompletePendingOperation clears the set: a failed connect shows Error
            // and resets NetCollab, while a failed disconnect keeps the device Connected with a
            // failure message.
            var wasConnecting = _pendingConnectDeviceIds.Contains(device.Id);
            CompletePendingOperation(device.Id);
            _log.Error($"HandleHotSpotClick failed: {AppLog.MaskMessage(ex.Message)}", ex);
            if (wasConnecting)
            {
                DeviceService.Instance.UpdateDeviceSynergyState(device.Id,
                    DeviceSynergyState.NetCollab, DeviceSubWorkState.Normal);
                SetDeviceConnectState(device, DeviceConnectState.Error,
                    Strings.DeviceCenter_ConnectFailedRetry);
            }
            else
            {
                SetDeviceConnectState(device, DeviceConnectState.Connected,
                    Strings.ControlCenter_DisconnectFailed);
            }
        }
    }

    private async Task HandleSmartshareDesktopClick(DeviceModel device)
    {
        // Same flow as the hotspot handler, for the PhoneScreen synergy kind with the desktop open
        // and close calls; outcomes arrive through OnDesktopScreenShareStateChanged or the
        // timeout.
        if (_pendingConnectDeviceIds.Contains(device.Id) ||
            _pendingDisconnectDeviceIds.Contains(device.Id))
        {
            _log.Info($"HandleSmartshareDesktopClick ignored while operation pending: {AppLog.MaskDeviceId(device.Id)}");
            return;
        }

        try
        {
            if (device.ConnectState != DeviceConnectState.Connected)
            {
                _log.Info($"OpenScreenShare: name={AppLog.MaskMessage(device.Name)}");
                BeginPendingOperation(device.Id, connecting: true);
                SetDeviceConnectState(device, DeviceConnectState.RequestConnect, Strings.DeviceCenter_Connecting);
                DeviceService.Instance.UpdateDeviceSynergyState(device.Id,
                    DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Opening);
                var accepted = await SmartShareService.Instance.OpenDesktopAsync(device.Id);
                if (!accepted)
                {
                    CompletePendingOperation(device.Id);
                    DeviceService.Instance.UpdateDeviceSynergyState(device.Id,
                        DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Normal);
                    SetDeviceConnectState(device, DeviceConnectState.Error,
                        Strings.DeviceCenter_ConnectFailedRetry);
                }
            }
            else
            {
                _log.Info($"CloseScreenShare: name={AppLog.MaskMessage(device.Name)}");
                BeginPendingOperation(device.Id, connecting: false);
                var accepted = await SmartShareService.Instance.CloseDesktopAsync(device.Id);
                if (!accepted)
                {
                    CompletePendingOperation(device.Id);
                    SetDeviceConnectState(device, DeviceConnectState.Connected,
                        Strings.ControlCenter_DisconnectFailed);
                }
            }
        }
        catch (Exception ex)
        {
            // Direction is read before the sets are cleared, as in the hotspot handler.
            var wasConnecting = _pendingConnectDeviceIds.Contains(device.Id);
            CompletePendingOperation(device.Id);
            _log.Error($"HandleSmartshareDesktopClick failed: {AppLog.MaskMessage(ex.Message)}", ex);
            if (wasConnecting)
            {
                DeviceService.Instance.UpdateDeviceSynergyState(device.Id,
                    DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Normal);
                SetDeviceConnectState(device, DeviceConnectState.Error,
                    Strings.DeviceCenter_ConnectFailedRetry);
            }
            else
            {
                SetDeviceConnectState(device, DeviceConnectState.Connected,
                    Strings.ControlCenter_DisconnectFailed);
            }
        }
    }

    private async Task HandleKeyboardMouseShareClick(DeviceModel device)
    {
        // Same flow as the hotspot handler, for the PadShare synergy kind with the pad share start
        // and exit calls; outcomes arrive through OnPadShareStateChanged or the timeout.
        if (_pendingConnectDeviceIds.Contains(device.Id) ||
            _pendingDisconnectDeviceIds.Contains(device.Id))
        {
            _log.Info($"HandleKeyboardMouseShareClick ignored while operation pending: {AppLog.MaskDeviceId(device.Id)}");
            return;
        }

        try
        {
            if (device.ConnectState != DeviceConnectState.Connected)
            {
                _log.Info($"StartKeyboardMouseShare: name={AppLog.MaskMessage(device.Name)}");
                BeginPendingOperation(device.Id, connecting: true);
                SetDeviceConnectState(device, DeviceConnectState.RequestConnect, Strings.DeviceCenter_Connecting);
                DeviceService.Instance.UpdateDeviceSynergyState(device.Id,
                    DeviceSynergyState.PadShare, DeviceSubWorkState.Opening);
                var accepted = await SmartShareService.Instance.StartPadShareAsync(device.Id, true);
                if (!accepted)
                {
                    CompletePendingOperation(device.Id);
                    DeviceService.Instance.UpdateDeviceSynergyState(device.Id,
                        DeviceSynergyState.PadShare, DeviceSubWorkState.Normal);
                    SetDeviceConnectState(device, DeviceConnectState.Error,
                        Strings.DeviceCenter_ConnectFailedRetry);
                }
            }
            else
            {
                _log.Info($"StopKeyboardMouseShare: name={AppLog.MaskMessage(device.Name)}");
                BeginPendingOperation(device.Id, connecting: false);
                var accepted = await SmartShareService.Instance.ExitPadShareAsync(device.Id);
                if (!accepted)
                {
                    CompletePendingOperation(device.Id);
                    SetDeviceConnectState(device, DeviceConnectState.Connected,
                        Strings.ControlCenter_DisconnectFailed);
                }
            }
        }
        catch (Exception ex)
        {
            // Direction is read before the sets are cleared, as in the hotspot handler.
            var wasConnecting = _pendingConnectDeviceIds.Contains(device.Id);
            CompletePendingOperation(device.Id);
            _log.Error($"HandleKeyboardMouseShareClick failed: {AppLog.MaskMessage(ex.Message)}", ex);
            if (wasConnecting)
            {
                DeviceService.Instance.UpdateDeviceSynergyState(device.Id,
                    DeviceSynergyState.PadShare, DeviceSubWorkState.Normal);
                SetDeviceConnectState(device, DeviceConnectState.Error,
                    Strings.DeviceCenter_ConnectFailedRetry);
            }
            else
            {
                SetDeviceConnectState(device, DeviceConnectState.Connected,
                    Strings.ControlCenter_DisconnectFailed);
            }
        }
    }

    private async Task HandleCameraSyntheticClick(DeviceModel device)
    {
        // Only camera models carry the facing and selection state this handler uses.
        if (device is not DeviceCameraModel camera)
        {
            return;
        }

        // The CameraSynthesis sub-work state, not ConnectState, decides the action.
        var synthesisState = camera.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.CameraSynthesis);
        _log.Info($"CameraSynthetic click: id={AppLog.MaskDeviceId(camera.Id)}, " +
                  $"connectState={camera.ConnectState}, synthesisState={synthesisState}");

        // A selection already opening is left alone so repeated clicks do not send duplicate
        // requests.
        if (synthesisState == DeviceSubWorkState.Opening)
        {
            _log.Info($"CameraSynthetic click ignored while opening: {AppLog.MaskDeviceId(camera.Id)}");
            return;
        }

        // Anything other than Opened, including Failed and Normal, means this click connects.
        var isConnecting = synthesisState != DeviceSubWorkState.Opened;

        try
        {
            if (isConnecting)
            {
                _log.Info($"Connect camera: {AppLog.MaskDeviceId(camera.Id)}, facing={camera.Facing}");
                // Other active cameras are deselected first, then this camera is marked Opening
                // before its selection is requested.
                await ResetOtherCamerasAsync(camera);

                camera.ConnectState = DeviceConnectState.RequestConnect;
                camera.StatusText = string.Empty;
                camera.CurDeviceSynergyStage.SetSubWorkState(DeviceSynergyState.CameraSynthesis, DeviceSubWorkState.Opening);

                var selection = CameraCooperationProtocol.ResolveCameraSelection(camera.Id, camera.Facing);
                await SmartShareService.Instance.SelectCombinedCameraAsync(
                    selection.CameraId,
                    selection.Facing,
                    isSelected: true,
                    isReset: false);
            }
            else
            {
                _log.Info($"Disconnect camera: {AppLog.MaskDeviceId(camera.Id)}");
                // Local state is set to disconnected before the deselection request is sent; a
                // failure after that is only logged.
                CameraSelectionStateCoordinator.ApplyDisconnected(
                    camera,
                    SmartShareService.Instance.CameraBallService?.CameraBall);

                var selection = CameraCooperationProtocol.ResolveCameraSelection(camera.Id, camera.Facing);
                await SmartShareService.Instance.SelectCombinedCameraAsync(
                    selection.CameraId,
                    selection.Facing,
                    isSelected: false,
                    isReset: false);
            }
        }
        catch (Exception ex)
        {
            _log.Error($"HandleCameraSyntheticClick failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            // Only a failed connect is rolled back to Error with Normal sub-work; a failed
            // disconnect keeps the local disconnected state.
            if (isConnecting)
            {
                camera.ConnectState = DeviceConnectState.Error;
                camera.StatusText = Strings.DeviceCenter_ConnectFailedRetry;
                camera.CurDeviceSynergyStage.SetSubWorkState(DeviceSynergyState.CameraSynthesis, DeviceSubWorkState.Normal);
            }
        }
    }

    private static async Task ResetOtherCamerasAsync(DeviceCameraModel selectedCamera)
    {
        // The matching cameras are copied into a list first, so the awaits below do not enumerate
        // the live collection. Camera-ball cameras, the selected camera and cameras without an
        // active selection are skipped.
        var cameras = DeviceService.Instance.Devices.OfType<DeviceCameraModel>()
            .Where(camera => !camera.IsShowCameraBall &&
                             camera.Id != selectedCamera.Id &&
                             CameraSelectionStateTransition.IsSelectionActive(
                                 camera.CurDeviceSynergyStage.GetSubWorkState(DeviceSynergyState.CameraSynthesis)))
            .ToList();

        // Cameras are reset one at a time; each gets a deselect request with the reset flag, then
        // its local disconnected state.
        foreach (var camera in cameras)
        {
            var selection = CameraCooperationProtocol.ResolveCameraSelection(camera.Id, camera.Facing);
            _log.Info($"Reset camera before selection: id={AppLog.MaskDeviceId(camera.Id)}, " +
                      $"facing={selection.Facing}");

            await SmartShareService.Instance.SelectCombinedCameraAsync(
                selection.CameraId,
                selection.Facing,
                isSelected: false,
                isReset: true);

            CameraSelectionStateCoordinator.ApplyDisconnected(
                camera,
                SmartShareService.Instance.CameraBallService?.CameraBall);
        }
    }

    /// <summary>
    /// 根据当前设备列表刷新空状态与列表可见性。
    /// </summary>
    private void CheckPageState()
    {
        // Called from any thread; off the UI thread it re-queues itself, so the bound properties
        // are only set on the UI thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(CheckPageState);
            return;
        }

        // With an empty list the checks run in priority order: service off, then a radio off, then
        // still searching, then no device found. For example, a connected service with Wi-Fi off
        // shows RadioOff even after the search minute has passed.
        if (Devices.Count == 0)
        {
            ShowDeviceList = false;
            // 说明: 设备列表为空时，按当前状态决定空状态文案
            // 1. 连接服务未开启 → 开启无线和蓝牙
            // 2. 连接服务开启但 WiFi 或蓝牙未开启 → 开启无线和蓝牙
            // 3. 基础开关正常但超时 → 暂时没有可连接设备
            // 4. 超时前且未发现设备 → 正在搜索附近设备
            if (!SmartShareService.Instance.IsConnected)
            {
                // Leaving the searching path resets the timeout, so a later search gets a full
                // minute again.
                _searchTimeoutElapsed = false;
                StopEmptyStateTimer();
                EmptyState = EmptyStateType.ServiceOff;
                EmptyStateIcon = LoadEmptyStateIcon("EmptyState_Info.svg");
                EmptyStateTitle = Strings.DeviceCenter_ServiceOff;
                EmptyStateDescription = Strings.DeviceCenter_ServiceOffDes;
                EmptyStateActionText = Strings.DeviceCenter_OpenWifiBluetooth;
                EmptyStateActionCommand = StartServiceCommand;
            }
            else if (!_bluetoothOpened || !_wifiOpened)
            {
                _searchTimeoutElapsed = false;
                StopEmptyStateTimer();
                EmptyState = EmptyStateType.RadioOff;
                EmptyStateIcon = LoadEmptyStateIcon("EmptyState_RadioOff.svg");
                EmptyStateTitle = Strings.DeviceCenter_NoWifiBluetooth;
                EmptyStateDescription = Strings.DeviceCenter_WifiBtDes;
                EmptyStateActionText = Strings.DeviceCenter_OpenWifiBluetooth;
                EmptyStateActionCommand = RepairRadioCommand;
            }
            else if (!_searchTimeoutElapsed)
            {
                // 超时前且未发现设备 — 正在搜索附近设备
                if (!_emptyStateTimer.IsEnabled)
                {
                    _log.Info($"DeviceCenter search started: clusterType={ClusterType}");
                    _emptyStateTimer.Start();
                }
                EmptyState = EmptyStateType.Searching;
                EmptyStateIcon = null;
                EmptyStateTitle = Strings.DeviceCenter_Searching;
                EmptyStateDescription = Strings.DeviceCenter_SearchHint;
                EmptyStateActionText = Strings.DeviceCenter_CannotFindDevice;
                EmptyStateActionCommand = OpenHelpCommand;
            }
            else
            {
                // 基础开关正常但超时 — 暂时没有可连接设备
                StopEmptyStateTimer();
                EmptyState = EmptyStateType.NoDevice;
                EmptyStateIcon = LoadEmptyStateIcon("EmptyState_Info.svg");
                EmptyStateTitle = Strings.DeviceCenter_NoDeviceNew;
                EmptyStateDescription = Strings.DeviceCenter_NoDeviceNewDes;
                EmptyStateActionText = Strings.DeviceCenter_ViewHelp;
                EmptyStateActionCommand = OpenHelpCommand;
            }
        }
        else
        {
            // Any device clears the whole empty state and the timeout flag, so a list that empties
            // again starts a new search.
            StopEmptyStateTimer();
            _searchTimeoutElapsed = false;
            EmptyState = EmptyStateType.None;
            EmptyStateIcon = null;
            EmptyStateTitle = string.Empty;
            EmptyStateDescription = string.Empty;
            EmptyStateActionText = string.Empty;
            EmptyStateActionCommand = null;
            ShowDeviceList = true;
        }
    }

    /// <summary>
    /// 设备搜索超时回调（开始搜索 1 分钟后触发）
    /// </summary>
    private void OnEmptyStateTimerTick(object? sender, EventArgs e)
    {
        // One-shot: stopped on its first tick and restarted only by CheckPageState.
        _emptyStateTimer.Stop();
        _searchTimeoutElapsed = true;
        _log.Info($"DeviceCenter search timeout elapsed: clusterType={ClusterType}");
        CheckPageState();
    }

    private void StopEmptyStateTimer()
    {
        if (_emptyStateTimer.IsEnabled)
        {
            _emptyStateTimer.Stop();
        }
    }

    private void RaiseDeviceListDisplayPropertiesChanged()
    {
        // Each rebuild can change group counts or list visibility, so all layout flags are raised
        // together.
        OnPropertyChanged(nameof(ShowGroupedDeviceList));
        OnPropertyChanged(nameof(ShowFlatDeviceList));
        OnPropertyChanged(nameof(ShowCommonDevices));
        OnPropertyChanged(nameof(ShowMyDevices));
        OnPropertyChanged(nameof(ShowPinButtons));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    private static string DescribeDeviceIds(IEnumerable<DeviceModel> devices)
    {
        // Masked ids in brackets, for example "[a,b]", or "[]" when empty.
        var ids = devices.Select(device => AppLog.MaskDeviceId(device.Id)).ToArray();
        return ids.Length == 0 ? "[]" : "[" + string.Join(",", ids) + "]";
    }

    /// <summary>
    /// 加载空状态插图（SVG → ImageSource）
    /// </summary>
    private static ImageSource? LoadEmptyStateIcon(string fileName)
    {
        // Returns null when the SVG file is missing, leaving the empty state without an
        // illustration.
        var path = SvgIconConverter.GetIconPath(fileName);
        return File.Exists(path) ? SvgIconConverter.LoadFromPath(path) : null;
    }

    /// <summary>
    /// A DispatcherTimer ticks on the dispatcher of the thread that created it, here the thread
    /// that built this instance.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _emptyStateTimer;
    private bool _searchTimeoutElapsed;
    /// <summary>
    /// Set once by Dispose and checked by the source-change and refresh paths so late callbacks do
    /// nothing.
    /// </summary>
    private bool _disposed;

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed)
        {
            return;
        }

        // The flag is set first so any already queued refresh or source-change callback returns
        // early.
        _disposed = true;
        _refreshRequestPending = false;
        _log.Debug($"DeviceCenterListViewModel disposed: instance={_instanceId}");

        // The timer is stopped and unhooked so no search timeout fires afterwards.
        StopEmptyStateTimer();
        _emptyStateTimer.Tick -= OnEmptyStateTimerTick;

        DeviceService.Instance.Devices.CollectionChanged -= OnSourceDevicesChanged;
        // Unhooks the devices still in the source collection; the service events below mirror the
        // constructor's subscriptions one for one.
        UnsubscribeDevicePropertyChanged(DeviceService.Instance.Devices);
        SmartShareService.Instance.WiFiStateChanged -= OnWiFiStateChanged;
        SmartShareService.Instance.BluetoothStateChanged -= OnBluetoothStateChanged;
        SmartShareService.Instance.ConnectionStateChanged -= OnConnectionStateChanged;
        SmartShareService.Instance.PinnedDevicesChanged -= OnPinnedDevicesChanged;
        SmartShareService.Instance.PinnedAccountChanged -= OnPinnedAccountChanged;
        SmartShareService.Instance.DesktopScreenShareStateChanged -= OnDesktopScreenShareStateChanged;
        SmartShareService.Instance.NetCollabStateChanged -= OnNetCollabStateChanged;
        SmartShareService.Instance.PadShareStarting -= OnPadShareStarting;
        SmartShareService.Instance.PadShareStateChanged -= OnPadShareStateChanged;
        MiracastRuntimeService.Instance.StateChanged -= OnMiracastRuntimeStateChanged;
        MiracastRuntimeService.Instance.DeviceIdentityChanged -= OnMiracastDeviceIdentityChanged;
        // Cancelling each timeout makes its watcher return without touching the device; the
        // sources are disposed here because the dictionary owns them.
        foreach (var timeout in _pendingOperationTimeouts.Values)
        {
            timeout.Cancel();
            timeout.Dispose();
        }
        _pendingOperationTimeouts.Clear();
        _pendingConnectDeviceIds.Clear();
        _pendingDisconnectDeviceIds.Clear();
        GC.SuppressFinalize(this);
    }
}
