/*
 * Keeps the device-center card list (PanelDevices) in step with the device store, SmartShare
 * pushes, pinned-device snapshots and the theme. The constructor wires every event source, and
 * each handler that can arrive off the UI thread re-queues itself on the dispatcher before
 * touching state. SmartShare list pushes replace devices in DeviceService and refill
 * _smartShareDevices, which is the panel's source outside mock mode. Pinned snapshots only record
 * which device IDs are pinned for the current account, and a generation counter drops snapshots
 * that were requested before a disconnect. Any of these paths ends in RefreshPanelDevices, which
 * rebuilds the whole list from scratch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.ControlCenter.Views;
using AccountService = RenroRix.Services.AccountService;
using LoginInfo = RenroRix.Services.LoginInfo;
using RenroRix.Resources;
using SmartShare = RenroRix.Services.SmartShare;
using AppThemeManager = RenroRix.Themes.ThemeManager;
using WebViewService = RenroRix.Services.WebViewService;

namespace RenroRix.ControlCenter.ViewModels
{
    /// <summary>
    /// 控制中心主 ViewModel
    /// </summary>
    public partial class ControlCenterViewModel : ObservableObject, IDisposable
    {
        private readonly ScreenTouchService _screenTouchService = new();
        private readonly EyeProtectionService _eyeProtectionService = new();
        private readonly SubtitleTranscriptionService _subtitleTranscriptionService = new();
        /// <summary>
        /// These two services are taken as shared singletons, while the services above are created
        /// per view model.
        /// </summary>
        private readonly PortraitCenterService _portraitCenterService = PortraitCenterService.Instance;
        private readonly INoiseSuppressionService _noiseSuppressionService = NoiseSuppressionRpcService.Instance;
        private readonly ElteriaInstallationService _elteriaInstallationService = new();
        /// <summary>
        /// _buttonCatalogOrder records the sequence separately, because a Dictionary does not
        /// define an enumeration order.
        /// </summary>
        private readonly Dictionary<FunctionType, ButtonDescriptor> _buttonCatalog = new();
        private readonly List<FunctionType> _buttonCatalogOrder = new();
        private readonly List<FunctionType> _defaultAddedTypes = new();
        /// <summary>
        /// The field initializer runs before the constructor, so the config is non-null from the
        /// start, using the value returned for a null argument.
        /// </summary>
        private DeviceModelConfig.ControlCenterFunctionConfig _controlCenterFunctionConfig =
            DeviceModelConfig.GetControlCenterFunctionConfig(null);

        public ObservableCollection<FunctionSingleCommandModel> SingleFunctionModels { get; } = new();
        public ObservableCollection<FunctionSingleCommandModel> AvailableFunctionModels { get; } = new();
        public ObservableCollection<FunctionGroupModel> AvailableFunctionGroups { get; } = new();
        // 编辑模式快照：无保存的取消时使用
        private List<FunctionType> _editSnapshot = new();
        // 函数 → 模型映射（DisplayMode 单一真相源）
        private readonly Dictionary<FunctionType, FunctionModel> _functionLookup = new();

        /// <summary>移除的按钮状态缓存：下次添加时恢复（颜色/开关/电量），用于「添加/移除」不丢失状态。</summary>
        private readonly Dictionary<FunctionType, FunctionSingleCommandModel> _removedButtonStates = new();
        /// <summary>卡片当前已打开的设备 ID：用于点击选中而非打开同一功能面板时跳过再次 Wake。</summary>
        private readonly Dictionary<FunctionType, string> _openedFunctionDeviceIds = new();
        /// <summary>功能面板关闭动画中；完成后 <see cref="FunctionHostWindow"/> hide 保留 WebView2，勿 Close。</summary>
        private readonly HashSet<FunctionType> _closingFunctionTypes = new();
        /// <summary>
        /// The ordinal comparer means IDs that differ only in letter case count as different
        /// devices.
        /// </summary>
        private readonly HashSet<string> _cancelledNetCollabDevices = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds at most one pending timeout source per function type, because dictionary keys are
        /// unique.
        /// </summary>
        private readonly Dictionary<FunctionType, System.Threading.CancellationTokenSource> _functionErrorTipTimeouts = new();
        /// <summary>设备中心展示的设备（自动发现 + 手动组网状态）</summary>
        public ObservableCollection<DeviceModel> PanelDevices { get; } = new();
        /// <summary>
        /// Holds the store's own DeviceModel instances whose IDs appeared in the latest SmartShare
        /// push; RefreshPanelDevices reads it whenever mock mode is off.
        /// </summary>
        private readonly ObservableCollection<DeviceModel> _smartShareDevices = new();
        /// <summary>
        /// Records which devices already have OnPanelDevicePropertyChanged attached, so the set
        /// membership check prevents attaching the handler twice.
        /// </summary>
        private readonly HashSet<DeviceModel> _panelDevicePropertySubscriptions = new();
        /// <summary>
        /// The toolkit generates a public UserNickname property from this field; it starts as the
        /// not-logged-in text.
        /// </summary>
        [ObservableProperty]
        private string _userNickname = Strings.Account_NotLoggedIn;
        private readonly InterconnectFeatureSettingsService _interconnectFeatureSettingsService =
            InterconnectFeatureSettingsService.Instance;
        private readonly object _deviceCenterStatusRefreshSync = new();
        private readonly ObservableCollection<DeviceCenterStatusTip> _deviceCenterStatusTips = new();
        /// <summary>
        /// Keys are compared ordinally, so feature identifiers must match exactly, including case.
        /// </summary>
        private readonly Dictionary<string, bool> _interconnectFeatureEnabledStates =
            new(StringComparer.Ordinal);
        private readonly IPerformanceModeService _performanceModeService =
            PerformanceModeService.Instance;
        private readonly ObservableCollection<PerformanceModeOption> _performanceModeOptions = new();
        /// <summary>
        /// The model is read once per instance and is not refreshed afterwards.
        /// </summary>
        private readonly string _performanceModePcModel = PerformanceModeModelProvider.CurrentModel;

        /// <summary>
        /// The device-collection handler is attached before the first RefreshPanelDevices, so
        /// changes after the initial build are not missed. A pinned-device refresh starts here only
        /// when SmartShare already reports a connection; otherwise
        /// OnSmartShareConnectionStateChanged starts one on connect.
        /// </summary>
        public ControlCenterViewModel(IButtonLayoutStore buttonLayoutStore, IControlCenterActionService actionService)
        {
            _buttonLayoutStore = buttonLayoutStore;
            _actionService = actionService;

            SingleFunctionModels.CollectionChanged += OnFunctionCollectionChanged;
            AvailableFunctionModels.CollectionChanged += OnAvailableFunctionCollectionChanged;
            AvailableFunctionGroups.CollectionChanged +=
                (_, _) => NotifyAvailableButtonsChanged();
            DeviceService.Instance.Devices.CollectionChanged += OnDevicesCollectionChanged;
            // Outside mock mode _smartShareDevices is still empty at this point, so the panel
            // stays empty until the first SmartShare list push arrives.
            RefreshPanelDevices();

            // 初始化 SVG 图标
            DeviceCenterLogo = LoadSvg("deviceCenterLogo.svg", "Dark");
            DeviceCenterMoreIcon = LoadSvg("general-more.svg", AppThemeManager.Instance.IsDark ? "Dark" : "Light");
            RefreshAccountIcons(AppThemeManager.Instance.IsDark);

            AppThemeManager.Instance.ThemeChanged += OnThemeChanged;

            SmartShare.SmartShareService.Instance.DeviceCenterListChanged += OnSmartShareDeviceCenterListChanged;
            SmartShare.SmartShareService.Instance.ConnectionStateChanged += OnSmartShareConnectionStateChanged;
            SmartShare.SmartShareService.Instance.PinnedDevicesChanged += OnSmartSharePinnedDevicesChanged;
            SmartShare.SmartShareService.Instance.PinnedAccountChanged += OnSmartSharePinnedAccountChanged;
            SmartShare.SmartShareService.Instance.DeviceConnectResult += OnSmartShareDeviceConnectResult;
            SmartShare.SmartShareService.Instance.DeviceDisconnected += OnSmartShareDeviceDisconnected;
            SmartShare.SmartShareService.Instance.DeviceFeatureChanged += OnSmartShareDeviceFeatureChanged;
            SmartShare.SmartShareService.Instance.DeviceNfcUsageVisibilityChanged += OnSmartShareDeviceNfcUsageVisibilityChanged;
            SmartShare.SmartShareService.Instance.DeviceMetadataUpdated += OnSmartShareDeviceMetadataUpdated;
            SmartShare.SmartShareService.Instance.PhoneLockStateChanged += OnSmartSharePhoneLockStateChanged;
            SmartShare.SmartShareService.Instance.PhoneNameUpdated += OnSmartSharePhoneNameUpdated;
            SmartShare.SmartShareService.Instance.ActiveAppUpdated += OnSmartShareActiveAppUpdated;
            SmartShare.SmartShareService.Instance.DesktopScreenShareStateChanged += OnDesktopScreenShareStateChanged;
            SmartShare.SmartShareService.Instance.NetCollabStateChanged += OnNetCollabStateChanged;
            SmartShare.SmartShareService.Instance.NetCollabConnectStarted += OnNetCollabConnectStarted;
            SmartShare.SmartShareService.Instance.NetCollabConnectCancelled += OnNetCollabConnectCancelled;
            SmartShare.SmartShareService.Instance.BluetoothStateChanged += OnBluetoothStateChangedForNetCollab;
            SmartShare.SmartShareService.Instance.PadShareStarting += OnPadShareStarting;
            SmartShare.SmartShareService.Instance.PadShareStateChanged += OnPadShareStateChanged;
            RenroRix.Services.Miracast.MiracastRuntimeService.Instance.StateChanged += OnMiracastRuntimeStateChanged;
            SmartShare.SmartShareService.Instance.InterconnectPowerSavingChanged += OnInterconnectPowerSavingChanged;
            SmartShare.SmartShareService.Instance.CameraBallShowStateChanged += OnCameraBallShowStateChanged;
            if (SmartShare.SmartShareService.Instance.IsConnected)
            {
                // Fire-and-forget: RefreshPinnedDevicesAsync catches and logs its own failures.
                _ = RefreshPinnedDevicesAsync();
            }
            // 订阅账号变更
            AccountService.Instance.LoginStateChanged += OnLoginStateChanged;
            _subtitleTranscriptionService.RunningStateChanged += OnSubtitleTranscriptionRunningStateChanged;
            _portraitCenterService.StateChanged += OnPortraitCenterStateChanged;
            _noiseSuppressionService.MicNoiseStateChanged += OnMicNoiseStateChanged;
            _noiseSuppressionService.SpeakerNoiseStateChanged += OnSpeakerNoiseStateChanged;
            _eyeProtectionService.StateChanged += OnEyeProtectionStateChanged;
            WebViewService.HdrEnabledStatusChanged += OnHdrEnabledStatusChanged;

            _ = RefreshLoginStateAsync();
        }

        private void OnDevicesCollectionChanged(
            object? sender,
            NotifyCollectionChangedEventArgs e)
        {
            // Subscriptions are updated before the rebuild so that devices added by this change
            // are already watched when the panel is repopulated.
            UpdatePanelDevicePropertySubscriptions(e);
            RefreshPanelDevices();
        }

        /// <summary>
        /// 设备中心卡片唯一数据源：聚合 <see cref="DeviceService"/>，按 ID 去重。
        /// </summary>
        private void RefreshPanelDevices()
        {
            // Off the UI thread the method re-queues itself and returns, so PanelDevices is only
            // changed on the dispatcher thread. With no Application there is no dispatcher, and
            // the method runs inline.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(RefreshPanelDevices));
                return;
            }

            // The list is cleared and refilled in full on every call, so bound views see a clear
            // followed by adds rather than in-place moves.
            PanelDevices.Clear();
            // Any device in the store that is not yet tracked gets the property handler here;
            // devices that are already tracked are skipped by the set check.
            EnsurePanelDevicePropertySubscriptions();
            // The camera ball is left out of the sort and the slot count drops from 3 to 2 when it
            // exists. For example, with a ball and five other devices, the top two sorted devices
            // plus the ball make three cards. Pinned IDs, an active synergy stage and Miracast ID
            // equivalence drive the ordering.
            var sourceDevices = DeviceService.Instance.IsMockMode
                ? DeviceService.Instance.Devices
                : _smartShareDevices;
            // 置顶分组排序在 ViewModel 唯一收口：相机小球 → 固定 → 可见。
            var panelDevices = DeviceCenterDeviceSort.OrderForPanel(
                    sourceDevices.Where(device =>
                        IsFusionDeviceCenterDevice(device)
                        && !ReferenceEquals(device, _cameraBallDevice)),
                    _currentAccountPinnedDeviceIds,
                    device => device.CurDeviceSynergyStage.State != DeviceSynergyState.None,
                    device => device.Id,
                    SmartShare.SmartShareService.Instance.AreMiracastDeviceIdsEquivalent)
                .Take(_cameraBallDevice is null ? 3 : 2)
                .ToList();
            // The ball is inserted at the front only if it is in the current source list. If it is
            // set but absent, the panel shows just two cards.
            if (_cameraBallDevice is not null && sourceDevices.Any(device => ReferenceEquals(device, _cameraBallDevice)))
            {
                panelDevices.Insert(0, _cameraBallDevice);
            }
            foreach (var device in panelDevices)
            {
                PanelDevices.Add(device);
            }
            // Raised after the rebuild so that bindings on HasDevices re-read it against the new
            // list.
            OnPropertyChanged(nameof(HasDevices));
        }

        private void UpdatePanelDevicePropertySubscriptions(
            NotifyCollectionChangedEventArgs e)
        {
            // A Reset carries no OldItems, so every tracked handler is detached and subscriptions
            // are rebuilt from the store's current contents.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var device in _panelDevicePropertySubscriptions.ToList())
                {
                    device.PropertyChanged -=
                        OnPanelDevicePropertyChanged;
                }
                _panelDevicePropertySubscriptions.Clear();
                EnsurePanelDevicePropertySubscriptions();
                return;
            }
            if (e.OldItems is not null)
            {
                foreach (var device in e.OldItems.OfType<DeviceModel>())
                {
                    // A handler is only detached from devices the set actually tracked, so
                    // untracked removals are ignored.
                    if (_panelDevicePropertySubscriptions.Remove(device))
                        device.PropertyChanged -=
                            OnPanelDevicePropertyChanged;
                }
            }
            if (e.NewItems is not null)
            {
                foreach (var device in e.NewItems.OfType<DeviceModel>())
                {
                    SubscribePanelDevicePropertyChanged(device);
                }
            }
        }

        /// <summary>
        /// Repeated calls are harmless because SubscribePanelDevicePropertyChanged only attaches to
        /// devices not already in the set.
        /// </summary>
        private void EnsurePanelDevicePropertySubscriptions()
        {
            foreach (var device in DeviceService.Instance.Devices)
            {
                SubscribePanelDevicePropertyChanged(device);
            }
        }

        private void SubscribePanelDevicePropertyChanged(
            DeviceModel device)
        {
            if (_panelDevicePropertySubscriptions.Add(device))
            {
                device.PropertyChanged += OnPanelDevicePropertyChanged;
            }
        }

        private void OnPanelDevicePropertyChanged(
            object? sender,
            PropertyChangedEventArgs e)
        {
            // Only these four synergy-related property names trigger a rebuild; each match
            // rebuilds the whole panel, and any other property change leaves the list as it is.
            if (e.PropertyName is nameof(DeviceModel.HasVisibleSynergyIcon)
                or nameof(DeviceModel.SynergyIcon)
                or nameof(DeviceModel.SynergyText)
                or nameof(DeviceModel.HasSynergyState))
            {
                RefreshPanelDevices();
            }
        }

        /// <summary>
        /// The comparison ignores case, so "LANVIRA" is excluded too. A null Source does not match,
        /// so such a device stays eligible.
        /// </summary>
        private static bool IsFusionDeviceCenterDevice(DeviceModel device)
        {
            // lanvira 设备不占用通用 PanelDevices 槽位
            return !string.Equals(device.Source, "lanvira", System.StringComparison.OrdinalIgnoreCase);
        }

        private void OnThemeChanged(bool isDark)
        {
            // 清除图标缓存
            SvgIconConverter.ClearCache();
            // The converter cache is cleared first so that the icon map and account icons reload
            // the new theme's SVGs instead of cached ones.
            InitIconMap(isDark ? "Dark" : "Light");
            RefreshAccountIcons(isDark);
            DeviceCenterMoreIcon = LoadSvg("general-more.svg", isDark ? "Dark" : "Light");
            // 触发设备图标刷新
            foreach (var device in DeviceService.Instance.Devices)
            {
                // Synergy visuals are refreshed on every store device, not just the ones shown, so
                // cards added later already carry the new theme.
                device.RefreshSynergyVisualProperties();
                if (device is DeviceCameraModel camera)
                    camera.RefreshIconForTheme(isDark);
            }
        }

        private void OnSmartShareDeviceCenterListChanged(List<RenroRix.Services.SmartShare.SmartShareDevice> devices)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                // The device list is captured in the closure and handled in full once on the UI
                // thread.
                dispatcher.BeginInvoke(new Action(() => OnSmartShareDeviceCenterListChanged(devices)));
                return;
            }
            // In mock mode the push is dropped entirely, and neither the store nor
            // _smartShareDevices changes.
            if (DeviceService.Instance.IsMockMode)
            {
                _log.Debug(
                    $"SmartShare device list ignored in mock mode: " +
                    $"incoming_count={devices.Count}");
                return;
            }

            var incoming = devices.Select(d => d.ToDeviceModel()).ToList();
            // Duplicate IDs in the push collapse into one entry in this set.
            var incomingIds = new HashSet<string>(incoming.Select(d => d.Id));

            // The predicate is false for camera devices, so DeviceService can treat cameras apart
            // from the rest while replacing devices.
            DeviceService.Instance.ReplaceDevices(
                incoming,
                existing => existing.DeviceType != DeviceType.Camera);
            _smartShareDevices.Clear();
            // The subset is taken from the store after replacement, so _smartShareDevices holds
            // the same instances the store tracks and that carry the property handler, not the
            // freshly converted objects.
            foreach (var device in DeviceService.Instance.Devices.Where(d => incomingIds.Contains(d.Id)))
            {
                _smartShareDevices.Add(device);
            }
            // The camera ball is ensured before the rebuild so that RefreshPanelDevices can place
            // it in the first slot.
            EnsureCameraBallInDeviceList();
            RefreshPanelDevices();
            _log.Info(
                $"SmartShare device list updated: totalCount={devices.Count}, " +
                $"incomingPinnedCount={devices.Count(device => device.Pinned)}");
        }

        private void OnSmartShareConnectionStateChanged(bool connected)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() =>
                    OnSmartShareConnectionStateChanged(connected)));
                return;
            }
            if (!connected)
            {
                // Bumping the generation invalidates any snapshot that is still in flight. For
                // example, a refresh that read generation 4 before a disconnect moves the counter
                // to 5 and is later rejected in ApplyPinnedSnapshot.
                Interlocked.Increment(ref _pinnedSnapshotGeneration);
                _hasExpectedPinnedAccountId = false;
                _expectedPinnedAccountId = null;
                // With no pinned IDs, the next rebuild orders devices without any pin priority.
                _currentAccountPinnedDeviceIds = null;
                RefreshPanelDevices();
                return;
            }

            _ = RefreshPinnedDevicesAsync();
        }

        private async Task RefreshPinnedDevicesAsync()
        {
            // The generation is captured before the await so that a disconnect during the call can
            // be detected when the result is applied.
            var generation = Interlocked.Read(ref _pinnedSnapshotGeneration);
            try
            {
                // ConfigureAwait(false) lets the continuation run on a pool thread, which is why
                // the dispatcher checks follow.
                var snapshot = await SmartShare.SmartShareService.Instance.GetPinnedDevicesAsync()
                    .ConfigureAwait(false);
                if (snapshot is null)
                {
                    _log.Warn(
                        $"SmartShare pinned devices refresh returned no snapshot: " +
                        $"generation={generation}");
                    return;
                }

                var dispatcher = Application.Current?.Dispatcher;
                // Unlike RefreshPanelDevices, this path drops the snapshot when there is no
                // dispatcher instead of applying it inline.
                if (dispatcher is null)
                {
                    _log.Warn(
                        $"SmartShare pinned devices refresh ignored: UI dispatcher unavailable, " +
                        $"generation={generation}");
                    return;
                }
                if (!dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke(new Action(() => ApplyPinnedSnapshot(snapshot, generation)));
                    return;
                }

                ApplyPinnedSnapshot(snapshot, generation);
            }
            catch (Exception ex)
            {
                // A failure is only logged, with a masked message; no retry is scheduled here.
                _log.Warn(
                    $"SmartShare pinned devices refresh failed: generation={generation}, " +
                    $"error={ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }
        }

        private void OnSmartSharePinnedDevicesChanged(
            SmartShare.PinnedDevicesSnapshot snapshot)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                _log.Warn("SmartShare pinned devices event ignored: UI dispatcher unavailable");
                return;
            }
            if (!dispatcher.CheckAccess())
            {
                // The generation is read when the event arrives, not when the queued call runs. A
                // disconnect in between makes the two differ, and the snapshot is dropped.
                var requestedGeneration = Interlocked.Read(ref _pinnedSnapshotGeneration);
                dispatcher.BeginInvoke(new Action(() =>
                    ApplyPinnedSnapshot(snapshot, requestedGeneration)));
                return;
            }
            ApplyPinnedSnapshot(
                snapshot,
                Interlocked.Read(ref _pinnedSnapshotGeneration));
        }

        /// <summary>
        /// The checks run in order: mock mode, then generation and CanApplyPinnedSnapshot, then
        /// acceptance by the store. Local pin state changes only after all three pass, so a
        /// rejected snapshot leaves the previous pins in place.
        /// </summary>
        private void ApplyPinnedSnapshot(
            SmartShare.PinnedDevicesSnapshot snapshot,
            long requestedGeneration)
        {
            var currentGeneration = Interlocked.Read(ref _pinnedSnapshotGeneration);
            _log.Info(
                $"SmartShare pinned devices event received: " +
                $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                $"version={snapshot.Version}, " +
                $"count={snapshot.CurrentAccountDevices.Count}, " +
                $"requestedGeneration={requestedGeneration}, " +
                $"currentGeneration={currentGeneration}");
            // 设备列表结构由 SmartShare 列表推送驱动；
            // 此快照仅用于标记当前账号下固定的设备 ID。
            if (DeviceService.Instance.IsMockMode)
            {
                _log.Debug("SmartShare pinned devices event ignored in mock mode");
                return;
            }
            // Either a generation mismatch or a false result from CanApplyPinnedSnapshot is logged
            // as stale and ignored.
            if (requestedGeneration != currentGeneration ||
                !CanApplyPinnedSnapshot(snapshot))
            {
                _log.Warn(
                    $"SmartShare pinned devices event ignored: stale snapshot, " +
                    $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                    $"version={snapshot.Version}, " +
                    $"requestedGeneration={requestedGeneration}, " +
                    $"currentGeneration={currentGeneration}");
                return;
            }
            // DeviceService can still refuse the snapshot, for example based on its own state, and
            // in that case nothing local changes.
            if (!DeviceService.Instance.TryApplyPinnedDevices(
                    snapshot,
                    SmartShare.SmartShareService.Instance.AreMiracastDeviceIdsEquivalent))
            {
                _log.Warn(
                    $"SmartShare pinned devices event ignored by state store: " +
                    $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                    $"version={snapshot.Version}");
                return;
            }

            // These fields are set only after the store has accepted the snapshot, so they always
            // describe a snapshot that the store has applied.
            _hasExpectedPinnedAccountId = true;
            _expectedPinnedAccountId = snapshot.CurrentAccountId;
            // Only the device IDs are kept; RefreshPanelDevices passes this array to the sort to
            // give pinned devices priority.
            _currentAccountPinnedDeviceIds = snapshot.CurrentAccountDevices
                .Select(device => device.DeviceId)
                .ToArray();
            RefreshPanelDevices();
            _log.Info(
                $"SmartShare pinned devices event applied: " +
                $"account={AppLog.MaskDeviceId(snapshot.CurrentAccountId)}, " +
                $"version={snapshot.Version}, " +
                $"count={snapshot.CurrentAccountDevices.Count}, " +
                $"generation={currentGeneration}");
        }
    }
}
