/*
 * Drives a WPF page that discovers nearby devices and sends files to them. It relays events from
 * the SmartShareService and LanviRaTransferSessionStore singletons, moves each onto the UI
 * dispatcher, and folds them into observable properties, two device collections and a list of
 * transfer record view models. StartScanAsync runs its steps in a fixed order: connect, check the
 * feature flag, check the radios, load the cached device list, then restore active task snapshots;
 * it stops early when a prerequisite is known to be false. A send begins in SendFileToDeviceAsync,
 * waits for host callbacks matched by task id and device id, and ends in success, termination or
 * failure; cancellation fields keep late callbacks for a cancelled task from reviving it. Dispose
 * must run to unhook the singleton events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenroRix.ControlCenter.Converters;
using RenroRix.Services.SmartShare;
using RenroRix.Notifications;
using RenroRix.Resources;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace RenroRix.LanviRa.ViewModels
{
    /// <summary>
    /// LanviRa 页面 ViewModel
    /// </summary>
    public partial class LanviRaViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Static, so the static timeout helpers can log, and WithTimeout can pass the logger as
        /// continuation state.
        /// </summary>
        private static readonly AppLogger _log = AppLog.For<LanviRaViewModel>();

        /// <summary>
        /// Set once by Dispose. The scan, the device-list, connection and radio handlers, and
        /// several catch filters check it so that work arriving after disposal stops.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Records that the page wants scanning. A reconnect restarts the scan only when this is
        /// set. A radio-off event re-queries the radios only when this is set. StopScanAsync clears
        /// it.
        /// </summary>
        private bool _scanRequested;
        /// <summary>
        /// False while a scan is running and after a disconnect. It becomes true only once
        /// RestoreActiveTaskSnapshotsAsync has finished inside StartScanAsync.
        /// TaskSnapshotsRestored exposes it.
        /// </summary>
        private bool _taskSnapshotsRestored;
        /// <summary>
        /// Token source of the latest scan. Each StartScanAsync replaces it, and the scan's finally
        /// block compares references to find out whether a newer scan has taken over.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        /// <summary>
        /// When the cached device list takes longer than this, the scan logs the timeout and
        /// carries on. Devices can still arrive through the list-changed event.
        /// </summary>
        private static readonly TimeSpan SmartShareCachedListTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Shared by the feature query, the radio query and the radio refresh triggered by an
        /// event. In RefreshRadioStateAsync the Wi-Fi and Bluetooth queries share one budget of
        /// this length.
        /// </summary>
        private static readonly TimeSpan SmartShareRadioStateTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Applied separately to the status snapshot query and to the progress snapshot query, so
        /// restoration can wait up to twice this long.
        /// </summary>
        private static readonly TimeSpan SmartShareTaskSnapshotTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Maps the host's numeric device id to the item shown for it. ApplyDeviceList diffs
        /// incoming lists against this map. Snapshot restore and TryGetDeviceTarget resolve devices
        /// through it.
        /// </summary>
        private readonly Dictionary<uint, LanviRaDeviceItemViewModel> _devicesByHostId = [];
        /// <summary>
        /// Pending delayed clears of a device's ball status, keyed by device id. Scheduling a new
        /// clear cancels the old one, and a non-terminal state cancels it without a replacement.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _clearDeviceBallCtsByDeviceId = new(StringComparer.Ordinal);
        /// <summary>
        /// Token source for the background size and count calculation of the latest file selection;
        /// null when none is running.
        /// </summary>
        private CancellationTokenSource? _fileStatisticsCts;

        /// <summary>
        /// Devices whose model is not flagged IsSameAccountDevice. Same-account devices go to
        /// MyDevices instead.
        /// </summary>
        public ObservableCollection<LanviRaDeviceViewModel> DiscoveredDevices { get; } = new();

        /// <summary>
        /// The transfer rows for the device open on the device page. RefreshDevicePageTransfers
        /// rebuilds them from _transferRecords and from the store's receive sessions.
        /// </summary>
        public ObservableCollection<LanviRaTransferItemViewModel> DevicePageTransfers { get; } = new();

        /// <summary>
        /// Same-account devices. EnumerateDevices searches this list before DiscoveredDevices.
        /// </summary>
        public ObservableCollection<LanviRaMyDeviceViewModel> MyDevices { get; } = new();

        #region Observable Properties

        /// <summary>
        /// Scan status line. ApplyDeviceList replaces it with the found-device count, or with the
        /// scanning text when the count is zero.
        /// </summary>
        [ObservableProperty]
        private string _statusText = Strings.LanviRa_Ready;

        [ObservableProperty]
        private bool _isScanning;

        [ObservableProperty]
        private bool _isTransferring;

        [ObservableProperty]
        private bool _isBluetoothEnabled;

        [ObservableProperty]
        private bool _isWifiEnabled;

        /// <summary>
        /// Which exception page, if any, the page shows. Only RefreshExceptionState sets it, and
        /// that method also raises the two computed properties that depend on it.
        /// </summary>
        [ObservableProperty]
        private LanviRaExceptionState _exceptionState;

        /// <summary>
        /// Points to the instance that last started a scan. Dispose clears it only when it still
        /// refers to that instance.
        /// </summary>
        internal static LanviRaViewModel? ActiveInstance { get; private set; }

        /// <summary>
        /// Lets outside code tell whether the current scan has already rebuilt task state from the
        /// host's snapshots.
        /// </summary>
        internal bool TaskSnapshotsRestored => _taskSnapshotsRestored;

        /// <summary>
        /// Null means unknown: not queried yet, or the query failed or timed out. StartScanAsync
        /// stops only on an explicit false, so an unknown radio does not block scanning.
        /// </summary>
        private bool? _wifiState;
        private bool? _bluetoothState;
        /// <summary>
        /// Wi-Fi AND Bluetooth when both are known. It can also be set directly by the
        /// combined-radio event.
        /// </summary>
        private bool? _combinedRadioState;
        /// <summary>
        /// Result of the feature query. Null after a failed query or a disconnect.
        /// </summary>
        private bool? _lanviRaFeatureEnabled;

        /// <summary>
        /// Page-level visual state of the transfer. Send callbacks set it, and so do receive
        /// events, because both go through SetTransferVisualState.
        /// </summary>
        [ObservableProperty]
        private LanviRaTransferVisualState _transferVisualState;

        /// <summary>
        /// Page-level percentage, 0 to 100. When a device ball update is given no explicit
        /// progress, it copies this value.
        /// </summary>
        [ObservableProperty]
        private double _transferProgress;

        [ObservableProperty]
        private string? _transferStatusText;

        [ObservableProperty]
        private string? _transferErrorText;

        /// <summary>
        /// Host task id of the send started from this page. It is 0 until the create result or the
        /// task-created callback supplies it. While it is positive, callbacks that carry a
        /// different positive id are not applied to the current send.
        /// </summary>
        private int _currentTaskId;
        /// <summary>
        /// Id of the task cancelled locally. IsCancelledTask uses it to drop late callbacks for
        /// that task. Only the start of a new send resets it to 0.
        /// </summary>
        private int _cancelledTaskId;
        /// <summary>
        /// Id for which a cancel request has already been sent. Duplicate create or task-created
        /// callbacks compare against it so the cancel goes out only once.
        /// </summary>
        private int _cancelPendingTaskId;
        /// <summary>
        /// True from a user cancel request until ResetCancellationRequest runs. While set, a newly
        /// reported task id triggers a deferred cancel instead of progressing the send.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Device of the pending cancel. It is preferred over _sendingDeviceId when a task id shows
        /// up after the cancel request.
        /// </summary>
        private string? _cancelledDeviceId;
        /// <summary>
        /// Device whose page is open; null when no device page is shown.
        /// </summary>
        private string? _devicePageDeviceId;
        private string? _sendingDeviceId;
        /// <summary>
        /// Record of the send started here. It is also held in _transferRecords. Completion,
        /// failure, termination and reset set this field to null, after which callbacks for that
        /// task take the restored-record paths.
        /// </summary>
        private LanviRaTransferItemViewModel? _currentTransferItem;
        /// <summary>
        /// Send records shown on device pages, including tasks restored from snapshots and sends
        /// reported by the host that did not start here. Records stay in insertion order.
        /// </summary>
        private readonly List<LanviRaTransferItemViewModel> _transferRecords = [];
        /// <summary>
        /// One receive row per device-and-task key. Rows are created lazily from store sessions and
        /// reused, so each session keeps the same row object.
        /// </summary>
        private readonly Dictionary<LanviRaTaskKey, LanviRaTransferItemViewModel> _receiveTransferItems = [];
        /// <summary>
        /// Set when the current send ended in the Failed task state. A following TaskFailed event
        /// for the same key can then still update page-level text, even though _currentTransferItem
        /// has already been cleared.
        /// </summary>
        private LanviRaTaskKey? _pendingFailedTaskKey;
        /// <summary>
        /// Selection handed over by the Explorer context menu. It is a record, so folder counts are
        /// updated with a with-expression.
        /// </summary>
        private LanviRaMenuSelection? _currentMenuSelection;
        /// <summary>
        /// True once the device page has shown any transfer row since it opened. While true, the
        /// file drop prompt stays hidden even after the rows are gone.
        /// </summary>
        private bool _devicePageHadTransferRecord;
        private readonly List<string> _selectedFilePaths = [];
        /// <summary>
        /// Starts as the number of top-level selected items. Once the background statistics finish,
        /// it becomes the recursive file count.
        /// </summary>
        private int _selectedFileCount;
        /// <summary>
        /// File count used in the send titles. It is at least 1 when a send starts, and a positive
        /// count from a host callback overrides it.
        /// </summary>
        private int _currentSendFileCount;
        /// <summary>
        /// Category of the files being sent. The title helpers use it to phrase the status texts.
        /// </summary>
        private LanviRaFileCategory _currentSendFileCategory;
        /// <summary>
        /// Incremented on every new selection. Background statistics compare against it and drop
        /// results that belong to an older selection.
        /// </summary>
        private int _selectionVersion;
        /// <summary>
        /// Copy of _selectionVersion taken when a send starts. Late statistics update the send's
        /// record only when they belong to that same selection.
        /// </summary>
        private int _currentTransferSelectionVersion;

        #endregion

        /// <summary>
        /// Subscribes to events on the two singletons. Those events may fire on any thread, which
        /// is why every handler checks the dispatcher. The singletons hold a reference to this
        /// instance until Dispose unsubscribes.
        /// </summary>
        public LanviRaViewModel()
        {
            _log.Info($"LanviRaViewModel initialized, SmartShareService.IsConnected={SmartShareService.Instance.IsConnected}");

            var ss = SmartShareService.Instance;

            ss.ConnectionStateChanged += OnConnectionStateChanged;
            ss.WiFiStateChanged += OnWiFiStateChanged;
            ss.BluetoothStateChanged += OnBluetoothStateChanged;
            ss.LanviRaDeviceListChanged += OnLanviRaDeviceListChanged;
            ss.LanviRaCombinedRadioStateChanged += OnLanviRaCombinedRadioStateChanged;
            ss.LanviRaCreateSendTaskResult += OnLanviRaCreateSendTaskResult;
            ss.LanviRaTaskCreated += OnLanviRaTaskCreated;
            ss.LanviRaTransferTaskCreated += OnLanviRaTransferTaskCreated;
            ss.LanviRaIncomingTaskArrived += OnLanviRaIncomingTaskArrived;
            ss.LanviRaTaskStateChanged += OnLanviRaTaskStateChanged;
            ss.LanviRaTaskProgress += OnLanviRaTaskProgress;
            ss.LanviRaTransferTaskProgress += OnLanviRaTransferTaskProgress;
            ss.LanviRaTaskSucceeded += OnLanviRaTaskSucceeded;
            ss.LanviRaTransferTaskSucceeded += OnLanviRaTransferTaskSucceeded;
            ss.LanviRaTransferTaskStateChanged += OnLanviRaTransferTaskStateChanged;
            // The transfer failure event serves both directions; OnLanviRaTaskFailed splits
            // receive from send using e.IsReceive.
            ss.LanviRaTransferTaskFailed += OnLanviRaTaskFailed;
            ss.LanviRaDialogRequested += OnLanviRaDialogRequested;
            LanviRaTransferSessionStore.Instance.SessionAdded += OnReceiveSessionAdded;
            LanviRaTransferSessionStore.Instance.SessionUpdated += OnReceiveSessionUpdated;
            LanviRaTransferSessionStore.Instance.SessionRemoved += OnReceiveSessionRemoved;
        }

        #region Public Methods

        /// <summary>
        /// Each call takes over from any running scan. It stops early with the exception state
        /// updated when it cannot connect, when the feature is off, or when a radio is off.
        /// Otherwise it loads cached devices and restores active tasks.
        /// </summary>
        public async Task StartScanAsync()
        {
            if (_disposed) return;
            ActiveInstance = this;

            _scanRequested = true;
            // Cleared now so that TaskSnapshotsRestored reads false until this scan has restored
            // snapshots again.
            _taskSnapshotsRestored = false;

            // 取消并重置 CancellationTokenSource
            _scanCts?.Cancel();
            _scanCts?.Dispose();
            // Kept in a local so that the catch filters and the finally block refer to this scan's
            // source, even after a newer scan replaces the field.
            var scanCts = new CancellationTokenSource();
            _scanCts = scanCts;

            IsScanning = true;
            StatusText = Strings.LanviRa_ScanningDevices;
            RefreshExceptionState();
            _log.Info($"StartScan: beginning, IsConnected={SmartShareService.Instance.IsConnected}");

            try
            {
                var smartShare = SmartShareService.Instance;

                // 检查是否已连接
                if (!smartShare.IsConnected)
                {
                    // Cancelling the scan also abandons the connection attempt. A failed connect
                    // is caught by the next check rather than treated as an exception here.
                    await smartShare.ConnectAsync(cancellationToken: scanCts.Token);
                }

                // 检查连接状态
                if (!smartShare.IsConnected)
                {
                    RefreshExceptionState();
                    return;
                }

                await RefreshFeatureStateAsync(scanCts.Token);
                // Only an explicit false stops the scan. A null, meaning the query failed, lets
                // scanning continue.
                if (_lanviRaFeatureEnabled == false)
                {
                    RefreshExceptionState();
                    return;
                }

                await RefreshRadioStateAsync(scanCts.Token);
                // Any radio known to be off ends the scan. RefreshExceptionState then lets the
                // resolver choose which page to show.
                if (_combinedRadioState == false || _wifiState == false || _bluetoothState == false)
                {
                    RefreshExceptionState();
                    return;
                }

                // 获取设备列表
                try
                {
                    // The cached list fills the device lists right away. A timeout or a
                    // non-cancellation error is only logged, and the scan goes on to snapshot
                    // restoration.
                    var devices = await WithTimeout(
                        cancellationToken => smartShare.GetCachedDeviceListAsync(cancellationToken),
                        SmartShareCachedListTimeout,
                        "GetCachedDeviceList",
                        scanCts.Token);
                    _log.Info($"StartScan: GetCachedDeviceList returned {devices.Count} devices");
                    ApplyDeviceList(devices);
                }
                catch (OperationCanceledException) when (scanCts.IsCancellationRequested || _disposed)
                {
                    _log.Info("StartScan: cancelled while loading cached devices");
                    return;
                }
                catch (TimeoutException timeoutEx)
                {
                    _log.Warn(
                        "StartScan: GetCachedDeviceList timed out, continue discovery: " +
                        $"{AppLog.MaskMessage(timeoutEx.Message)}");
                }
                catch (Exception ex)
                {
                    // 非致命错误，设备会通过回调继续到达
                    _log.Warn(
                        "StartScan: GetCachedDeviceList failed (设备仍会经回调到达): " +
                        $"{ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
                    // 保持 "正在扫描设备..." 状态，回调到达后会更新
                }

                // This runs after the device list has been applied, because restoration looks
                // devices up in _devicesByHostId. Tasks for devices that are not known yet are
                // skipped.
                await RestoreActiveTaskSnapshotsAsync(scanCts.Token);
                _taskSnapshotsRestored = true;
                // Device items re-raise their secondary status once restoration has finished and
                // the flag has changed.
                foreach (var device in EnumerateDevices())
                    device.NotifySecondaryStatusChanged();
            }
            catch (OperationCanceledException) when (scanCts.IsCancellationRequested || _disposed)
            {
                _log.Info("StartScan: cancelled");
            }
            catch (Exception ex)
            {
                _log.Warn($"StartScan failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }
            finally
            {
                // 保护以免覆盖新启动的扫描
                if (ReferenceEquals(_scanCts, scanCts))
                {
                    IsScanning = false;
                }

                // Runs on every exit path, including the early returns, so the page always
                // reflects the state the scan stopped in.
                RefreshExceptionState();
            }
        }

        /// <summary>
        /// Synchronous. It clears the request flag and cancels the token, and the running
        /// StartScanAsync then leaves through its filtered cancellation catch. No scan source is
        /// disposed here.
        /// </summary>
        public Task StopScanAsync()
        {
            _scanRequested = false;
            _scanCts?.Cancel();
            IsScanning = false;
            StatusText = Strings.LanviRa_ScanStopped;
            _log.Info("Scan stopped; discovery settings remain unchanged");
            return Task.CompletedTask;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Posts itself back onto the UI thread when called from elsewhere, so that ApplyDeviceList
        /// always touches the collections on the dispatcher thread when an application exists.
        /// </summary>
        private void OnLanviRaDeviceListChanged(List<LanviRaDevice> devices)
        {
            if (_disposed) return;
            _log.Info($"OnLanviRaDeviceListChanged: {devices.Count} devices");
            // When Application.Current is null, the null-conditional yields null, the ?? turns it
            // into false, and the handler runs inline on the calling thread.
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(() => OnLanviRaDeviceListChanged(devices));
                return;
            }
            ApplyDeviceList(devices);
        }

        /// <summary>
        /// On disconnect it cancels the scan, fails any send in progress, and forgets the feature
        /// and combined radio states. On reconnect it resumes scanning only if the page still wants
        /// it and no scan is running.
        /// </summary>
        private void OnConnectionStateChanged(bool connected)
        {
            if (_disposed) return;

            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(() => OnConnectionStateChanged(connected));
                return;
            }

            if (!connected)
            {
                _scanCts?.Cancel();
                IsScanning = false;
                _taskSnapshotsRestored = false;
                if (IsTransferring)
                    MarkCurrentTransferFailed(LanviRaErrorDescription.TransferFailed);
                // Forgotten because they must be queried again after reconnecting. The per-radio
                // Wi-Fi and Bluetooth values are kept.
                _lanviRaFeatureEnabled = null;
                _combinedRadioState = null;
                RefreshExceptionState();
                return;
            }

            if (_scanRequested && !IsScanning)
                _ = StartScanAsync();
        }

        /// <summary>
        /// Records the Wi-Fi state and recomputes the combined state. The combined state changes
        /// only once Bluetooth is also known.
        /// </summary>
        private void OnWiFiStateChanged(bool on)
        {
            if (_disposed) return;
            RunOnUiThread(() =>
            {
                _wifiState = on;
                IsWifiEnabled = on;
                UpdateCombinedRadioStateFromTypedStates();
                RefreshExceptionState();
            });
        }

        private void OnBluetoothStateChanged(bool on)
        {
            if (_disposed) return;
            RunOnUiThread(() =>
            {
                _bluetoothState = on;
                IsBluetoothEnabled = on;
                UpdateCombinedRadioStateFromTypedStates();
                RefreshExceptionState();
            });
        }

        /// <summary>
        /// A true combined state means both radios are on. A false one does not say which radio is
        /// off, so while scanning is requested both radios are queried again in the background.
        /// </summary>
        private void OnLanviRaCombinedRadioStateChanged(bool on)
        {
            if (_disposed) return;
            RunOnUiThread(() =>
            {
                _combinedRadioState = on;
                if (on)
                {
                    _wifiState = true;
                    _bluetoothState = true;
                    IsWifiEnabled = true;
                    IsBluetoothEnabled = true;
                }
                else if (_scanRequested)
                {
                    _ = RefreshRadioStateAfterEventAsync();
                }

                RefreshExceptionState();
            });
        }

        /// <summary>
        /// Runs the action inline on the UI thread, or when no application exists. Otherwise it
        /// queues the action with BeginInvoke and returns without waiting for it.
        /// </summary>
        private static void RunOnUiThread(Action action)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(action);
                return;
            }
            action();
        }

        /// <summary>
        /// Example: Wi-Fi true and Bluetooth null leaves the combined state unchanged. Wi-Fi true
        /// and Bluetooth false sets it to false.
        /// </summary>
        private void UpdateCombinedRadioStateFromTypedStates()
        {
            if (_wifiState is { } wifiState && _bluetoothState is { } bluetoothState)
            {
                _combinedRadioState = wifiState && bluetoothState;
            }
        }

        /// <summary>
        /// Uses its own timeout, not linked to any scan token. Every exception, timeout
        /// cancellation included, is logged and swallowed because nothing awaits this task.
        /// </summary>
        private async Task RefreshRadioStateAfterEventAsync()
        {
            try
            {
                using var timeoutCts = new CancellationTokenSource(SmartShareRadioStateTimeout);
                await RefreshRadioStateAsync(timeoutCts.Token);
            }
            catch (Exception ex)
            {
                _log.Warn(
                    "RefreshRadioStateAfterEvent failed: " +
                    $"{ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }
        }

        /// <summary>
        /// Queries the "lanviRa" feature flag. Any failure other than the caller's own cancellation
        /// leaves the flag null. The caller's cancellation is rethrown so that StartScanAsync
        /// stops.
        /// </summary>
        private async Task RefreshFeatureStateAsync(CancellationToken cancellationToken)
        {
            try
            {
                var enabled = await WithTimeout(
                    ct => SmartShareService.Instance.GetFeatureEnabledAsync("lanviRa", ct),
                    SmartShareRadioStateTimeout,
                    "GetLanviRaFeatureState",
                    cancellationToken);
                _lanviRaFeatureEnabled = enabled;
                _log.Info($"LanviRa feature enabled=" +
                    $"{(_lanviRaFeatureEnabled?.ToString() ?? "unknown")}");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || _disposed)
            {
                throw;
            }
            catch (Exception ex)
            {
                _lanviRaFeatureEnabled = null;
                _log.Warn(
                    "Get LanviRa feature state failed: " +
                    $"{ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }

            RefreshExceptionState();
        }

        /// <summary>
        /// The host's answer to a create request, carrying the task id, a result code where 0 means
        /// success, and the file count. If the user cancelled before an id was known, the id that
        /// arrives here is used for the deferred cancel.
        /// </summary>
        private void OnLanviRaCreateSendTaskResult(int taskId, int result, int fileCount)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(
                    () => OnLanviRaCreateSendTaskResult(taskId, result, fileCount));
                return;
            }

            if (_cancelRequested)
            {
                _currentTaskId = taskId;
                // OnLanviRaTaskCreated may already have issued the cancel for this id; comparing
                // with _cancelPendingTaskId keeps it to one request.
                if (_cancelPendingTaskId != taskId)
                {
                    _cancelPendingTaskId = taskId;
                    _ = CancelTaskAfterCreateAsync(_cancelledDeviceId ?? _sendingDeviceId ?? string.Empty, taskId);
                }
                _log.Info(
                    $"CreateSendTaskResult ignored after cancellation: taskId={taskId}, result={result}");
                return;
            }

            _currentTaskId = taskId;
            // A count of 0 from the host keeps the locally counted value instead of overwriting
            // it.
            if (fileCount > 0)
            {
                _currentSendFileCount = fileCount;
                _currentTransferItem?.UpdateFileCount(fileCount);
            }

            if (_currentTransferItem != null)
            {
                _currentTransferItem.TaskId = taskId;
            }

            // Result 0 shows the waiting state on the page, the record and the device ball. Any
            // other code is turned into a failure text by DescribeCreateTaskResult.
            if (result == 0)
            {
                // 发送任务已创建，进入等待接收状态
                TransferErrorText = null;
                IsTransferring = true;
                SetTransferVisualState(
                    _sendingDeviceId,
                    LanviRaTransferVisualState.Sending,
                    LanviRaFileCategoryHelper.GetSendWaitingTitle(_currentSendFileCategory, _currentSendFileCount),
                    Strings.LanviRa_WaitingForReceive,
                    deviceBallStatusText: Strings.LanviRa_DeviceBallSendWaiting);
                _log.Info(
                    $"CreateSendTaskResult: taskId={taskId}, ok, fileCount={fileCount}");
            }
            else
            {
                MarkCurrentTransferFailed(LanviRaErrorDescription.DescribeCreateTaskResult(result));
                _log.Warn($"CreateSendTaskResult: taskId={taskId}, result={result}");
            }
        }

        /// <summary>
        /// Shows the waiting ball for an incoming request. SetDeviceTransferVisualState first
        /// cancels any pending clear because Waiting is not terminal, and then a 30-second clear is
        /// scheduled instead of the default 3 seconds.
        /// </summary>
        private void OnLanviRaIncomingTaskArrived(object? sender, LanviRaIncomingTaskEventArgs e)
        {
            RunOnUiThread(() =>
            {
                SetDeviceTransferVisualState(
                    e.Task.DeviceId,
                    LanviRaTransferVisualState.Waiting,
                    deviceProgress: 0,
                    deviceBallStatusText: Strings.LanviRa_DeviceBallReceiveWaiting);
                ScheduleClearDeviceBallStatus(e.Task.DeviceId, delayMs: 30_000);
            });
        }

        /// <summary>
        /// Receive tasks only update the device ball. Send tasks may belong to the send in
        /// progress, which adopts their metadata, or to a send this page did not start, which
        /// becomes a separate record.
        /// </summary>
        private void OnLanviRaTransferTaskCreated(object? sender, LanviRaTaskCreatedEventArgs e)
        {
            if (e.Task.TaskType == LanviRaTaskType.Receive)
            {
                RunOnUiThread(() =>
                {
                    var category = LanviRaFileCategoryHelper.Classify(e.Task.Files);
                    var title = LanviRaFileCategoryHelper.GetDeviceReceivingTitle(category, e.Task.FileCount);
                    SetTransferVisualState(
                        e.Task.DeviceId,
                        LanviRaTransferVisualState.Receiving,
                        title,
                        deviceProgress: 0,
                        deviceBallStatusText: Strings.LanviRa_DeviceBallReceiving);
                });
                return;
            }

            RunOnUiThread(() =>
            {
                ApplyTransferTaskMetadata(e.Task);
                AddExternalSendTransferRecord(e.Task);
            });
        }

        /// <summary>
        /// Only receive tasks are handled. A file count of 0 is raised to 1 for the success title.
        /// </summary>
        private void OnLanviRaTransferTaskSucceeded(object? sender, LanviRaTaskSucceededEventArgs e)
        {
            if (e.Task.TaskType != LanviRaTaskType.Receive)
                return;
            RunOnUiThread(() =>
            {
                var title = LanviRaFileCategoryHelper.GetSuccessTitle(
                    LanviRaFileCategoryHelper.Classify(e.Task.Files),
                    Math.Max(1, e.Task.FileCount));
                SetTransferVisualState(
                    e.Task.DeviceId,
                    LanviRaTransferVisualState.ReceivedSuccess,
                    title,
                    deviceBallStatusText: Strings.LanviRa_DeviceBallReceiveCompleted);
            });
        }

        /// <summary>
        /// Maps terminal receive states to a visual state, a title and a ball text. Order matters:
        /// the Aborted arm guarded by local cancellation comes before the general Aborted arm. Any
        /// other state maps to the default tuple, which has a null state, and changes nothing.
        /// </summary>
        private void OnLanviRaTransferTaskStateChanged(object? sender, LanviRaTaskStateChangedEventArgs e)
        {
            if (e.TaskType != LanviRaTaskType.Receive)
                return;
            RunOnUiThread(() =>
            {
                (LanviRaTransferVisualState? state, string? title, string? status) mapping = e.State switch
                {
                    LanviRaTaskState.Rejected => ((LanviRaTransferVisualState?)LanviRaTransferVisualState.Rejected,
                        Strings.LanviRa_DeviceBallRejected,
                        Strings.LanviRa_DeviceBallReceiveCanceled),
                    LanviRaTaskState.Cancelled or LanviRaTaskState.ConnectDeviceCancelled =>
                        LanviRaReceiveNotificationService.IsLocalCancellation(e.Key)
                            ? ((LanviRaTransferVisualState?)LanviRaTransferVisualState.Canceled,
                               Strings.LanviRa_DeviceBallCanceled,
                               Strings.LanviRa_DeviceBallReceiveCanceled)
                            : ((LanviRaTransferVisualState?)LanviRaTransferVisualState.Canceled,
                               Strings.LanviRa_DeviceBallCanceled,
                               Strings.LanviRa_DeviceBallReceivePeerCanceled),
                    LanviRaTaskState.Aborted when LanviRaReceiveNotificationService.IsLocalCancellation(e.Key) =>
                        ((LanviRaTransferVisualState?)LanviRaTransferVisualState.Canceled,
                         Strings.LanviRa_DeviceBallReceiveFailed,
                         Strings.LanviRa_DeviceBallReceiveCanceled),
                    LanviRaTaskState.Failed or LanviRaTaskState.Timeout or LanviRaTaskState.Aborted =>
                        ((LanviRaTransferVisualState?)LanviRaTransferVisualState.ReceivedFailed,
                         Strings.LanviRa_DeviceBallReceiveFailed,
                         Strings.LanviRa_DeviceBallReceiveFailedStatus),
                    _ => default((LanviRaTransferVisualState? state, string? title, string? status))
                };
                // A null state from the default arm means the receive state needs no display
                // change.
                if (mapping.state is { } visualState)
                {
                    SetTransferVisualState(
                        e.Key.DeviceId,
                        visualState,
                        mapping.title!,
                        deviceBallStatusText: mapping.status);
                }
            });
        }

        /// <summary>
        /// Handles receive progress, and also progress typed None, as receiving. Page-level state
        /// is set too, because this goes through SetTransferVisualState.
        /// </summary>
        private void OnLanviRaTransferTaskProgress(object? sender, LanviRaTaskProgressEventArgs e)
        {
            if (e.TaskType is not (LanviRaTaskType.Receive or LanviRaTaskType.None))
                return;
            RunOnUiThread(() =>
            {
                // Example: current 250 of total 1000 gives 25. A total of 0 gives 0.
                var progress = CalculateProgress(e.CurrentProgress, e.TotalProgress);
                SetTransferVisualState(
                    e.Key.DeviceId,
                    LanviRaTransferVisualState.Receiving,
                    Strings.LanviRa_ReceivingFiles,
                    deviceProgress: progress,
                    deviceBallStatusText: Strings.LanviRa_DeviceBallReceiving);
            });
        }

        /// <summary>
        /// Adds a record for a send the host reports but this page does not track yet. It skips
        /// non-positive ids, blank devices and sends already recorded. The display name is the
        /// first file's name, then the task path, then a category title.
        /// </summary>
        private void AddExternalSendTransferRecord(LanviRaTaskInfo task)
        {
            if (task.TaskId <= 0 || string.IsNullOrWhiteSpace(task.DeviceId))
                return;

            if (_transferRecords.Any(item =>
                    item.Direction == LanviRaTransferDirection.Send &&
                    LanviRaTransferIdentity.IsSameSendTransfer(item.DeviceId, item.TaskId, task.DeviceId, task.TaskId)))
            {
                return;
            }

            var primaryFile = task.Files.FirstOrDefault()?.FileName;
            if (string.IsNullOrWhiteSpace(primaryFile))
                primaryFile = task.FilePath;
            if (string.IsNullOrWhiteSpace(primaryFile))
            {
                primaryFile = LanviRaFileCategoryHelper.GetSendTransferringTitle(
                    LanviRaFileCategoryHelper.Classify(task.Files),
                    Math.Max(1, task.FileCount));
            }
            // A negative total size is clamped to 0, and a size of 0 is shown as an empty size
            // text.
            var totalBytes = Math.Max(0L, task.FilesTotalSize);
            var category = LanviRaFileCategoryHelper.Classify(task.Files);
            var item = new LanviRaTransferItemViewModel(
                task.DeviceId,
                primaryFile,
                totalBytes > 0 ? FormatFileSize(totalBytes) : string.Empty,
                GetFileIcon(Path.GetExtension(primaryFile)),
                LanviRaTransferDirection.Send,
                Math.Max(1, task.FileCount),
                totalBytes)
            {
                // The task is shown as WaitInQueue until its next state change or progress
                // callback.
                TaskId = task.TaskId,
                StatusText = GetRestoredSendTaskStatusText(
                    LanviRaTaskState.WaitInQueue,
                    Math.Max(1, task.FileCount),
                    category),
                VisualState = LanviRaTransferVisualState.Sending,
                FileCategory = category,
                CanCancel = true
            };
            _transferRecords.Add(item);

            // Device progress starts from the page value because no explicit progress is passed
            // below.
            TransferProgress = 0d;
            SetDeviceTransferVisualState(
                task.DeviceId,
                LanviRaTransferVisualState.Sending,
                deviceBallStatusText: Strings.LanviRa_DeviceBallSendWaiting);
            RefreshDevicePageTransfers();
            _log.Info(
                $"External LanviRa send task added: device={AppLog.MaskMessage(task.DeviceId)}, taskId={task.TaskId}");
        }

        /// <summary>
        /// Copies host metadata into the send in progress. It applies only while a send to the same
        /// device is active and the task ids are compatible, meaning either side is not yet
        /// positive or both are equal. For context-menu selections the selection display is updated
        /// too.
        /// </summary>
        private void ApplyTransferTaskMetadata(LanviRaTaskInfo task)
        {
            if (_currentTransferItem == null ||
                !IsTransferring ||
                string.IsNullOrWhiteSpace(_sendingDeviceId) ||
                !string.Equals(task.DeviceId, _sendingDeviceId, StringComparison.Ordinal) ||
                _currentTaskId > 0 && task.TaskId > 0 && task.TaskId != _currentTaskId)
            {
                return;
            }

            if (task.TaskId > 0)
            {
                _currentTaskId = task.TaskId;
                _currentTransferItem.TaskId = task.TaskId;
            }

            if (task.FileCount > 0)
            {
                _currentSendFileCount = task.FileCount;
                _currentTransferItem.UpdateFileCount(task.FileCount);
                if (SelectedFileSource == LanviRaSelectedFileSource.ExplorerContextMenu)
                {
                    _selectedFileCount = task.FileCount;
                    OnPropertyChanged(nameof(SelectedFileCount));
                    if (_currentMenuSelection?.IsFolder == true)
                    {
                        // A folder picked from the context menu gets its name text rebuilt with
                        // the count the host reports.
                        _currentMenuSelection = _currentMenuSelection with { FileCount = task.FileCount };
                        SelectedFileName = LanviRaTransferMetadata.GetMenuSelectionNameText(_currentMenuSelection);
                    }
                }
            }

            // Only a positive total size replaces the displayed size.
            if (task.FilesTotalSize > 0)
            {
                var sizeText = FormatFileSize(task.FilesTotalSize);
                _currentTransferItem.UpdateFileSize(sizeText);
                if (SelectedFileSource == LanviRaSelectedFileSource.ExplorerContextMenu)
                    SelectedFileSize = sizeText;
            }

            _log.Info(
                "LanviRa task metadata applied: " +
                $"taskId={task.TaskId}, fileCount={task.FileCount}, " +
                $"totalBytes={task.FilesTotalSize}");
        }

        /// <summary>
        /// Matches the host's task creation against the send in progress, or against a pending
        /// cancel. The device id must equal the cancelled device, or failing that the sending
        /// device. The taskType value is only logged.
        /// </summary>
        private void OnLanviRaTaskCreated(int taskId, string deviceId, int fileCount, int taskType)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(
                    () => OnLanviRaTaskCreated(taskId, deviceId, fileCount, taskType));
                return;
            }

            // When a cancel is pending, its device wins over the sending device.
            var activeDeviceId = _cancelledDeviceId ?? _sendingDeviceId;
            if (taskId <= 0 ||
                string.IsNullOrWhiteSpace(activeDeviceId) ||
                !string.Equals(deviceId, activeDeviceId, StringComparison.Ordinal) ||
                !_cancelRequested && !IsTransferring)
            {
                return;
            }

            _currentTaskId = taskId;
            if (fileCount > 0)
            {
                _currentSendFileCount = fileCount;
                _currentTransferItem?.UpdateFileCount(fileCount);
            }

            if (_currentTransferItem != null)
            {
                _currentTransferItem.TaskId = taskId;
            }

            _log.Info(
                "TaskCreated matched current send: " +
                $"device={AppLog.MaskMessage(deviceId)}, taskId={taskId}, " +
                $"fileCount={fileCount}, taskType={taskType}, cancelRequested={_cancelRequested}");

            // Whichever of this handler and the create-result handler sees a new id first issues
            // the deferred cancel. The other one sees the id already in _cancelPendingTaskId.
            if (_cancelRequested && _cancelPendingTaskId != taskId)
            {
                _cancelPendingTaskId = taskId;
                _ = CancelTaskAfterCreateAsync(activeDeviceId, taskId);
            }
        }

        /// <summary>
        /// State change of a send task. Without an active current send, or for a locally cancelled
        /// task, the update goes to a restored record instead. Otherwise the state is mapped to the
        /// titles of the current send.
        /// </summary>
        private void OnLanviRaTaskStateChanged(int taskId, string deviceId, int state, int taskType)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(
                    () => OnLanviRaTaskStateChanged(taskId, deviceId, state, taskType));
                return;
            }

            if (_currentTransferItem == null || !IsTransferring || IsCancelledTask(taskId))
            {
                UpdateRestoredSendTransferState(taskId, deviceId, state);
                return;
            }

            // While the current send has a known id, a state change for any other task is dropped
            // here.
            if (taskId <= 0 || _currentTaskId > 0 && taskId != _currentTaskId)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(_sendingDeviceId) &&
                !string.Equals(deviceId, _sendingDeviceId, StringComparison.Ordinal))
            {
                return;
            }

            // Adopts the id when the current send did not have one yet.
            _currentTaskId = taskId;
            _currentTransferItem.TaskId = taskId;

            var taskState = LanviRaProtocol.ParseTaskState(state);
            switch (taskState)
            {
                case LanviRaTaskState.WaitInQueue:
                case LanviRaTaskState.CreatingAccessPoint:
                    SetTransferVisualState(
                        _sendingDeviceId,
                        LanviRaTransferVisualState.Sending,
                        LanviRaFileCategoryHelper.GetSendPreparingTitle(_currentSendFileCategory, _currentSendFileCount),
                        deviceBallStatusText: Strings.LanviRa_DeviceBallSendWaiting);
                    break;
                case LanviRaTaskState.WaitReceive:
                    SetTransferVisualState(
                        _sendingDeviceId,
                        LanviRaTransferVisualState.Sending,
                        LanviRaFileCategoryHelper.GetSendWaitingTitle(_currentSendFileCategory, _currentSendFileCount),
                        Strings.LanviRa_WaitingForReceive,
                        deviceBallStatusText: Strings.LanviRa_DeviceBallSendWaiting);
                    break;
                case LanviRaTaskState.Connecting:
                    SetTransferVisualState(
                        _sendingDeviceId,
                        LanviRaTransferVisualState.Sending,
                        Strings.LanviRa_EstablishingConnection,
                        deviceBallStatusText: Strings.LanviRa_DeviceBallSendWaiting);
                    break;
                case LanviRaTaskState.FileReceiving:
                case LanviRaTaskState.FileSending:
                    SetTransferVisualState(
                        _sendingDeviceId,
                        LanviRaTransferVisualState.Sending,
                        LanviRaFileCategoryHelper.GetSendTransferringTitle(_currentSendFileCategory, _currentSendFileCount),
                        deviceBallStatusText: Strings.LanviRa_DeviceBallSending);
                    break;
                case LanviRaTaskState.Done:
                    // Done completes the send here. A later TaskSucceeded callback then finds no
                    // current item and looks for a restored record.
                    CompleteCurrentTransferSucceeded(taskId, "taskStateChanged");
                    break;
                default:
                    // Terminal mapping takes the local cancel flag into account. A terminal state
                    // after a cancel request can then ask for the record to be removed instead of
                    // being shown as failed. States that do not map are ignored.
                    if (LanviRaSendTaskStateMapper.TryMapTerminalState(
                        taskState,
                        _cancelRequested,
                        out var terminalState))
                    {
                        CompleteCurrentTransferTerminated(taskId, taskState, terminalState);
                    }
                    break;
            }
        }

        /// <summary>
        /// Updates a send record that is not the current one, such as a restored or externally
        /// started task. Active states keep the record's progress. Terminal states reset progress
        /// to 0 and show Rejected or Failed.
        /// </summary>
        private void UpdateRestoredSendTransferState(int taskId, string deviceId, int state)
        {
            if (taskId <= 0 || string.IsNullOrWhiteSpace(deviceId))
                return;

            var transferItem = FindSendTransferRecord(new LanviRaTaskKey(deviceId, taskId));
            if (transferItem == null || transferItem == _currentTransferItem)
                return;

            var taskState = LanviRaProtocol.ParseTaskState(state);
            switch (taskState)
            {
                case LanviRaTaskState.WaitInQueue:
                case LanviRaTaskState.CreatingAccessPoint:
                case LanviRaTaskState.WaitReceive:
                case LanviRaTaskState.Connecting:
                case LanviRaTaskState.FileReceiving:
                case LanviRaTaskState.FileSending:
                    UpdateTransferItemVisualState(
                        transferItem,
                        LanviRaTransferVisualState.Sending,
                        GetRestoredSendTaskStatusText(taskState, transferItem.FileCount),
                        transferItem.Progress);
                    UpdateRestoredTaskDeviceState(
                        transferItem,
                        LanviRaTransferVisualState.Sending,
                        GetRestoredSendDeviceBallStatusText(taskState));
                    break;
                case LanviRaTaskState.Done:
                    CompleteRestoredSendTransferSucceeded(transferItem, taskId, "taskStateChanged");
                    break;
                default:
                    if (LanviRaSendTaskStateMapper.TryMapTerminalState(
                        taskState,
                        cancelRequested: false,
                        out var terminalState))
                    {
                        var visualState = terminalState.Kind == LanviRaSendTerminalKind.Rejected
                            ? LanviRaTransferVisualState.Rejected
                            : LanviRaTransferVisualState.Failed;
                        UpdateTransferItemVisualState(
                            transferItem,
                            visualState,
                            terminalState.StatusText,
                            0);
                        UpdateRestoredTaskDeviceState(
                            transferItem,
                            visualState,
                            terminalState.Kind == LanviRaSendTerminalKind.Rejected
                                ? Strings.LanviRa_DeviceBallSendPeerCanceled
                                : Strings.LanviRa_DeviceBallSendFailedStatus);
                    }
                    break;
            }
        }

        /// <summary>
        /// Marks a restored record as succeeded at 100%. The device ball is updated only under the
        /// rules in UpdateRestoredTaskDeviceState.
        /// </summary>
        private void CompleteRestoredSendTransferSucceeded(
            LanviRaTransferItemViewModel transferItem,
            int taskId,
            string source)
        {
            UpdateTransferItemVisualState(
                transferItem,
                LanviRaTransferVisualState.Succeeded,
                LanviRaFileCategoryHelper.GetSendSuccessTitle(
                    transferItem.FileCategory,
                    Math.Max(1, transferItem.FileCount)),
                100);
            UpdateRestoredTaskDeviceState(
                transferItem,
                LanviRaTransferVisualState.Succeeded,
                Strings.LanviRa_DeviceBallSendCompleted);
            _log.Info($"Restored task succeeded: taskId={taskId}, source={source}");
        }

        /// <summary>
        /// Send progress. Example: 512 of 2048 gives 25, and a current value above the total is
        /// clamped to 100. It updates the current send when that send's id is unknown or matches.
        /// Otherwise it updates a record found by task id alone.
        /// </summary>
        private void OnLanviRaTaskProgress(int taskId, long current, long total)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(
                    () => OnLanviRaTaskProgress(taskId, current, total));
                return;
            }

            // A cancelled task, a non-positive id or a non-positive total carries no usable
            // progress.
            if (IsCancelledTask(taskId) || taskId <= 0 || total <= 0)
                return;

            var progress = Math.Clamp((double)current / total * 100d, 0d, 100d);
            var transferItem = _currentTransferItem;
            if (transferItem != null && (_currentTaskId <= 0 || taskId == _currentTaskId))
            {
                TransferProgress = progress;
                TransferErrorText = null;
                IsTransferring = true;
                transferItem.UpdateProgressBytes(current, total);
                SetTransferVisualState(
                    _sendingDeviceId,
                    LanviRaTransferVisualState.Sending,
                    LanviRaFileCategoryHelper.GetSendTransferringTitle(
                        _currentSendFileCategory,
                        _currentSendFileCount),
                    deviceBallStatusText: Strings.LanviRa_DeviceBallSending);
                return;
            }

            // The key has an empty device id because the callback carries only the task id;
            // matching is left to LanviRaTransferIdentity.
            transferItem = FindSendTransferRecord(new LanviRaTaskKey(string.Empty, taskId));
            if (transferItem == null)
                return;

            TransferProgress = progress;
            UpdateTransferItemVisualState(
                transferItem,
                LanviRaTransferVisualState.Sending,
                LanviRaFileCategoryHelper.GetSendTransferringTitle(
                    transferItem.FileCategory,
                    transferItem.FileCount),
                progress);
            transferItem.UpdateProgressBytes(current, total);
            SetDeviceTransferVisualState(
                transferItem.DeviceId,
                LanviRaTransferVisualState.Sending,
                deviceBallStatusText: Strings.LanviRa_DeviceBallSending);
            _log.Info(
                "External LanviRa task progress updated: " +
                $"taskId={taskId}, progress={progress:0.##}%");
        }

        /// <summary>
        /// Success callback carrying only a task id. The current send completes when the task is
        /// not cancelled and the ids are compatible: the current id unknown, the callback id
        /// non-positive, or both equal. Otherwise a restored record is looked up.
        /// </summary>
        private void OnLanviRaTaskSucceeded(int taskId)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(
                    () => OnLanviRaTaskSucceeded(taskId));
                return;
            }

            if (_currentTransferItem != null &&
                !IsCancelledTask(taskId) &&
                (_currentTaskId <= 0 || taskId <= 0 || taskId == _currentTaskId))
            {
                CompleteCurrentTransferSucceeded(taskId, "taskSucceeded");
                return;
            }

            if (IsCancelledTask(taskId))
                return;

            var transferItem = FindSendTransferRecord(new LanviRaTaskKey(string.Empty, taskId));
            if (transferItem == null || transferItem == _currentTransferItem)
                return;

            CompleteRestoredSendTransferSucceeded(transferItem, taskId, "taskSucceeded");
        }

        /// <summary>
        /// The presentation is set before the fields are cleared, because SetTransferVisualState
        /// needs _sendingDeviceId and _currentTransferItem to update the record and the ball. The
        /// record stays in _transferRecords as Succeeded, and the file selection is cleared.
        /// </summary>
        private void CompleteCurrentTransferSucceeded(int taskId, string source)
        {
            TransferProgress = 100;
            TransferErrorText = null;
            IsTransferring = false;
            var fileCount = Math.Max(1, _currentSendFileCount);
            var title = LanviRaFileCategoryHelper.GetSendSuccessTitle(_currentSendFileCategory, fileCount);
            SetTransferVisualState(
                _sendingDeviceId,
                LanviRaTransferVisualState.Succeeded,
                title,
                deviceBallStatusText: Strings.LanviRa_DeviceBallSendCompleted);
            _log.Info($"TaskSucceeded: taskId={taskId}, source={source}");
            _currentTaskId = 0;
            _sendingDeviceId = null;
            _currentTransferItem = null;
            _pendingFailedTaskKey = null;
            ResetCancellationRequest();
            ClearSelectedFileState();
        }

        /// <summary>
        /// Ends the current send in a terminal host state. When the mapping asks for removal, the
        /// end counts as a local cancellation. Otherwise the page shows Rejected or Failed, and the
        /// file selection is kept.
        /// </summary>
        private void CompleteCurrentTransferTerminated(
            int taskId,
            LanviRaTaskState taskState,
            LanviRaSendTerminalState terminalState)
        {
            var transferItem = _currentTransferItem;

            if (terminalState.RemoveTransferRecord)
            {
                // Captured before ResetTransferState clears _sendingDeviceId and
                // _currentTransferItem.
                var deviceId = transferItem?.DeviceId ?? _sendingDeviceId;
                _cancelledTaskId = taskId;
                RemoveTransferRecord(transferItem);
                ClearSelectedFileAfterCancellation();
                ResetTransferState();
                // Set after ResetTransferState, which clears every device ball. This device then
                // shows Canceled until its 3-second clear runs.
                SetDeviceTransferVisualState(
                    deviceId!,
                    LanviRaTransferVisualState.Canceled,
                    deviceBallStatusText: Strings.LanviRa_DeviceBallSendCanceled);
                _log.Info(
                    $"TaskTerminated after local cancellation: taskId={taskId}, state={taskState}");
                return;
            }

            TransferProgress = 0;
            TransferErrorText = terminalState.StatusText;
            IsTransferring = false;
            var visualState = terminalState.Kind == LanviRaSendTerminalKind.Rejected
                ? LanviRaTransferVisualState.Rejected
                : LanviRaTransferVisualState.Failed;
            SetTransferVisualState(
                _sendingDeviceId,
                visualState,
                terminalState.StatusText,
                deviceBallStatusText: terminalState.Kind == LanviRaSendTerminalKind.Rejected
                    ? Strings.LanviRa_DeviceBallSendPeerCanceled
                    : terminalState.Kind == LanviRaSendTerminalKind.Cancelled
                        ? Strings.LanviRa_DeviceBallSendCanceled
                        : Strings.LanviRa_DeviceBallSendFailedStatus);
            // Only a Failed task state with a known record and a positive id arms the pending key.
            // A TaskFailed event that follows can then put its specific error text on the page.
            _pendingFailedTaskKey = taskState == LanviRaTaskState.Failed &&
                                    transferItem != null &&
                                    taskId > 0
                ? new LanviRaTaskKey(transferItem.DeviceId, taskId)
                : null;
            _log.Info($"TaskTerminated: taskId={taskId}, state={taskState}, " +
                      $"message={AppLog.MaskMessage(terminalState.StatusText)}");
            _currentTaskId = 0;
            _sendingDeviceId = null;
            _currentTransferItem = null;
            ResetCancellationRequest();
        }

        /// <summary>
        /// Failure event for either direction. A receive failure only updates the device ball. A
        /// send failure updates the matching record and its ball, and updates page-level text only
        /// for the current send or the send armed in _pendingFailedTaskKey.
        /// </summary>
        private void OnLanviRaTaskFailed(object? sender, LanviRaTaskFailedEventArgs e)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(
                    () => OnLanviRaTaskFailed(sender, e));
                return;
            }

            if (e.IsReceive)
            {
                var device = EnumerateDevices().FirstOrDefault(
                    item => string.Equals(item.DeviceId, e.Key.DeviceId, StringComparison.Ordinal));
                // A Rejected ball that already carries the peer-cancelled receive text is left
                // unchanged instead of being overwritten with a failure.
                if (device?.TransferVisualState == LanviRaTransferVisualState.Rejected &&
                    string.Equals(
                        device.TransferStatusText,
                        Strings.LanviRa_DeviceBallReceivePeerCanceled,
                        StringComparison.Ordinal))
                {
                    return;
                }

                // Local cancellation takes precedence over the error classification. A busy error
                // shows Busy, and anything else shows ReceivedFailed.
                var localCancellation = LanviRaReceiveNotificationService.IsLocalCancellation(e.Key);
                var receiveVisualState = localCancellation
                    ? LanviRaTransferVisualState.Canceled
                    : LanviRaTaskFailurePolicy.Classify(e.Error) == LanviRaTaskFailureKind.Busy
                        ? LanviRaTransferVisualState.Busy
                        : LanviRaTransferVisualState.ReceivedFailed;
                var receiveStatusText = localCancellation
                    ? Strings.LanviRa_DeviceBallReceiveCanceled
                    : receiveVisualState == LanviRaTransferVisualState.Busy
                        ? Strings.LanviRa_DeviceBallReceiveBusy
                        : Strings.LanviRa_DeviceBallReceiveFailedStatus;
                SetDeviceTransferVisualState(
                    e.Key.DeviceId,
                    receiveVisualState,
                    deviceBallStatusText: receiveStatusText);
                return;
            }

            if (IsCancelledTask(e.Key.TaskId))
                return;

            // A send failure with no matching record is logged and ignored.
            var transferItem = FindSendTransferRecord(e.Key);
            if (transferItem == null)
            {
                _log.Warn(
                    "TaskFailed ignored because send record was not found: " +
                    $"taskId={e.Key.TaskId}, device={AppLog.MaskMessage(e.Key.DeviceId)}, " +
                    $"error={e.Error}");
                return;
            }

            var visualState = LanviRaTaskFailurePolicy.Classify(e.Error) == LanviRaTaskFailureKind.Busy
                ? LanviRaTransferVisualState.Busy
                : LanviRaTransferVisualState.Failed;
            var deviceName = EnumerateDevices().FirstOrDefault(
                device => string.Equals(device.DeviceId, e.Key.DeviceId, StringComparison.Ordinal))?.Name;
            var statusText = LanviRaErrorDescription.DescribeTaskError(e.Error, deviceName);
            UpdateTransferItemVisualState(
                transferItem,
                visualState,
                statusText,
                0,
                e.Error);
            // For the current send this call returns at once. Its ball is set in the presentation
            // block below when that block applies.
            UpdateRestoredTaskDeviceState(
                transferItem,
                visualState,
                visualState == LanviRaTransferVisualState.Busy
                    ? Strings.LanviRa_DeviceBallSendBusy
                    : Strings.LanviRa_DeviceBallSendFailedStatus);

            var isCurrentTransfer = ReferenceEquals(_currentTransferItem, transferItem);
            var isScopedCurrentTransfer =
                _pendingFailedTaskKey is { } pendingKey &&
                LanviRaTransferIdentity.MatchesTaskCallback(
                    pendingKey.DeviceId,
                    pendingKey.TaskId,
                    e.Key);
            // The mapper decides from the two flags whether page-level properties should change.
            var updatePresentation = LanviRaSendTaskStateMapper.ShouldUpdateFailurePresentation(
                isCurrentTransfer,
                isScopedCurrentTransfer);
            if (updatePresentation)
            {
                TransferProgress = 0;
                TransferErrorText = statusText;
                IsTransferring = false;
                TransferVisualState = visualState;
                TransferStatusText = LanviRaErrorDescription.SendFailedTitle;
                SetDeviceTransferVisualState(
                    transferItem.DeviceId,
                    visualState,
                    deviceBallStatusText: visualState == LanviRaTransferVisualState.Busy
                        ? Strings.LanviRa_DeviceBallSendBusy
                        : Strings.LanviRa_DeviceBallSendFailedStatus);
            }

            _log.Warn(
                $"TaskFailed: taskId={e.Key.TaskId}, error={e.Error}, " +
                "recordReconciled=True, " +
                $"presentationUpdated={updatePresentation}, " +
                $"message={AppLog.MaskMessage(statusText)}");

            if (isScopedCurrentTransfer)
                _pendingFailedTaskKey = null;

            // Clearing these after the update above means later callbacks for this task take the
            // restored-record paths.
            if (isCurrentTransfer)
            {
                _currentTaskId = 0;
                _sendingDeviceId = null;
                _currentTransferItem = null;
                _pendingFailedTaskKey = null;
                ResetCancellationRequest();
            }
        }

        /// <summary>
        /// A dialog raised by the host during an active send can end that send. A blank device id
        /// in the event matches any device. A dialog type that DescribeDialogError cannot describe
        /// leaves the send untouched.
        /// </summary>
        private void OnLanviRaDialogRequested(object? sender, LanviRaDialogRequestedEventArgs e)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(
                    () => OnLanviRaDialogRequested(sender, e));
                return;
            }

            if (!IsTransferring ||
                _currentTransferItem == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(e.DeviceId) &&
                !string.Equals(e.DeviceId, _currentTransferItem.DeviceId, StringComparison.Ordinal))
            {
                return;
            }

            var statusText = LanviRaErrorDescription.DescribeDialogError(e.DialogType);
            if (statusText == null)
                return;

            MarkCurrentTransferFailed(statusText);
            _log.Info(
                $"LanviRa dialog converted to send failure: type={e.DialogType}, " +
                $"device={AppLog.MaskMessage(e.DeviceId)}");
        }

        /// <summary>
        /// Checks the current send first. It then takes the last matching send record, which is the
        /// most recently added one when several match.
        /// </summary>
        private LanviRaTransferItemViewModel? FindSendTransferRecord(LanviRaTaskKey key)
        {
            if (_currentTransferItem != null &&
                LanviRaTransferIdentity.MatchesTaskCallback(
                    _currentTransferItem.DeviceId,
                    _currentTransferItem.TaskId,
                    key))
            {
                return _currentTransferItem;
            }

            return _transferRecords.LastOrDefault(item =>
                item.Direction == LanviRaTransferDirection.Send &&
                LanviRaTransferIdentity.MatchesTaskCallback(item.DeviceId, item.TaskId, key));
        }

        /// <summary>
        /// Updates the ball for a send record that is not the current one. It does nothing for the
        /// current record, whose ball is set by its own path. It also does nothing while another
        /// send record for the same device is still Sending, so an active task's ball is not
        /// overwritten.
        /// </summary>
        private void UpdateRestoredTaskDeviceState(
            LanviRaTransferItemViewModel transferItem,
            LanviRaTransferVisualState visualState,
            string? deviceBallStatusText = null)
        {
            if (ReferenceEquals(_currentTransferItem, transferItem))
                return;

            var hasActiveTaskForDevice = _transferRecords.Any(item =>
                !ReferenceEquals(item, transferItem) &&
                item.Direction == LanviRaTransferDirection.Send &&
                string.Equals(item.DeviceId, transferItem.DeviceId, StringComparison.Ordinal) &&
                item.VisualState == LanviRaTransferVisualState.Sending);
            if (hasActiveTaskForDevice)
                return;

            // Page progress goes to 0 first, because the ball takes its progress from
            // TransferProgress when no explicit value is passed.
            TransferProgress = 0;
            SetDeviceTransferVisualState(
                transferItem.DeviceId,
                visualState,
                deviceBallStatusText: deviceBallStatusText);
        }

        /// <summary>
        /// Sets the page state and text, then the current record when it belongs to this device,
        /// then the device ball. The page shows deviceStatusText when given, and the record always
        /// gets statusText. Example: a successful create result shows WaitingForReceive on the page
        /// and the waiting title on the record.
        /// </summary>
        private void SetTransferVisualState(
            string? deviceId,
            LanviRaTransferVisualState visualState,
            string statusText,
            string? deviceStatusText = null,
            double? deviceProgress = null,
            string? deviceBallStatusText = null)
        {
            TransferVisualState = visualState;
            TransferStatusText = deviceStatusText ?? statusText;

            if (_currentTransferItem != null &&
                string.Equals(_currentTransferItem.DeviceId, deviceId, StringComparison.Ordinal))
            {
                UpdateTransferItemVisualState(
                    _currentTransferItem,
                    visualState,
                    statusText,
                    TransferProgress);
            }

            SetDeviceTransferVisualState(
                deviceId,
                visualState,
                deviceProgress,
                deviceBallStatusText);
        }

        /// <summary>
        /// Overwrites the record's state fields. A null errorCode clears any earlier code, and
        /// cancelling is allowed only while the record is Sending.
        /// </summary>
        private static void UpdateTransferItemVisualState(
            LanviRaTransferItemViewModel transferItem,
            LanviRaTransferVisualState visualState,
            string statusText,
            double progress,
            int? errorCode = null)
        {
            transferItem.Progress = progress;
            transferItem.StatusText = statusText;
            transferItem.ErrorCode = errorCode;
            transferItem.VisualState = visualState;
            transferItem.CanCancel = visualState == LanviRaTransferVisualState.Sending;
        }

        /// <summary>
        /// Updates one device's ball. A blank id does nothing. A missing ball text falls back to
        /// the default for the state, and a missing progress falls back to the page progress. A
        /// terminal state schedules a clear after 3 seconds; any other state cancels a pending
        /// clear. Timers are handled even when the device is not in either list.
        /// </summary>
        private void SetDeviceTransferVisualState(
            string? deviceId,
            LanviRaTransferVisualState visualState,
            double? deviceProgress = null,
            string? deviceBallStatusText = null)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return;

            deviceBallStatusText ??= GetDeviceBallStatusText(visualState);
            var device = EnumerateDevices().FirstOrDefault(
                item => string.Equals(item.DeviceId, deviceId, StringComparison.Ordinal));
            if (device != null)
            {
                device.TransferVisualState = visualState;
                device.TransferProgress = deviceProgress ?? TransferProgress;
                device.TransferStatusText = deviceBallStatusText;
            }

            if (IsTerminalState(visualState))
            {
                ScheduleClearDeviceBallStatus(deviceId);
            }
            else
            {
                CancelDeviceBallStatusClear(deviceId);
            }
        }

        /// <summary>
        /// Waiting, Sending, Receiving and any other state not listed here are non-terminal and
        /// keep the ball visible.
        /// </summary>
        private static bool IsTerminalState(LanviRaTransferVisualState state) =>
            state is LanviRaTransferVisualState.Succeeded
                or LanviRaTransferVisualState.ReceivedSuccess
                or LanviRaTransferVisualState.Failed
                or LanviRaTransferVisualState.ReceivedFailed
                or LanviRaTransferVisualState.Rejected
                or LanviRaTransferVisualState.Busy
                or LanviRaTransferVisualState.Canceled;

        private void ClearDeviceTransferState(string deviceId)
        {
            var device = EnumerateDevices().FirstOrDefault(
                item => string.Equals(item.DeviceId, deviceId, StringComparison.Ordinal));
            device?.ResetTransferState();
        }

        private void ClearAllDeviceTransferStates()
        {
            foreach (var device in EnumerateDevices())
                device.ResetTransferState();
        }

        /// <summary>
        /// Replaces any earlier timer for the device. After the delay it checks on the UI thread
        /// that this source is still the registered one before clearing. Example: Failed at 0 s
        /// schedules a clear at 3 s, and Sending at 1 s cancels it, so the ball is not cleared.
        /// </summary>
        private void ScheduleClearDeviceBallStatus(string deviceId, int delayMs = 3000)
        {
            CancelDeviceBallStatusClear(deviceId);
            var clearCts = new CancellationTokenSource();
            _clearDeviceBallCtsByDeviceId[deviceId] = clearCts;
            var token = clearCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs, token);
                    if (!token.IsCancellationRequested)
                    {
                        RunOnUiThread(() =>
                        {
                            // A newer schedule or a cancel between the delay and this callback
                            // replaces or removes the registered source, so the check fails and
                            // the state stays.
                            if (_clearDeviceBallCtsByDeviceId.TryGetValue(deviceId, out var currentCts) &&
                                ReferenceEquals(currentCts, clearCts) &&
                                !token.IsCancellationRequested)
                            {
                                _clearDeviceBallCtsByDeviceId.Remove(deviceId);
                                clearCts.Dispose();
                                ClearDeviceTransferState(deviceId);
                            }
                        });
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // 取消时不清除状态
                }
            }, token);
        }

        /// <summary>
        /// Cancels and disposes the device's pending clear, if there is one.
        /// </summary>
        private void CancelDeviceBallStatusClear(string deviceId)
        {
            if (_clearDeviceBallCtsByDeviceId.Remove(deviceId, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
            }
        }

        /// <summary>
        /// Default ball texts. Waiting maps to the send-waiting text; callers showing a receive
        /// wait pass their own text. States without an entry map to an empty string.
        /// </summary>
        private static string? GetDeviceBallStatusText(LanviRaTransferVisualState visualState) =>
            visualState switch
            {
                LanviRaTransferVisualState.Waiting => Strings.LanviRa_DeviceBallSendWaiting,
                LanviRaTransferVisualState.Sending => Strings.LanviRa_DeviceBallSending,
                LanviRaTransferVisualState.Receiving => Strings.LanviRa_DeviceBallReceiving,
                LanviRaTransferVisualState.Succeeded => Strings.LanviRa_DeviceBallSendCompleted,
                LanviRaTransferVisualState.ReceivedSuccess => Strings.LanviRa_DeviceBallReceiveCompleted,
                LanviRaTransferVisualState.Canceled => Strings.LanviRa_DeviceBallSendCanceled,
                LanviRaTransferVisualState.Failed => Strings.LanviRa_DeviceBallSendFailedStatus,
                LanviRaTransferVisualState.ReceivedFailed => Strings.LanviRa_DeviceBallReceiveFailedStatus,
                LanviRaTransferVisualState.Rejected => Strings.LanviRa_DeviceBallSendPeerCanceled,
                LanviRaTransferVisualState.Busy => Strings.LanviRa_DeviceBallSendBusy,
                _ => string.Empty
            };

        /// <summary>
        /// Active send states other than file transfer show the waiting text.
        /// </summary>
        private static string GetRestoredSendDeviceBallStatusText(LanviRaTaskState state) =>
            state is LanviRaTaskState.FileReceiving or LanviRaTaskState.FileSending
                ? Strings.LanviRa_DeviceBallSending
                : Strings.LanviRa_DeviceBallSendWaiting;

        /// <summary>
        /// Same-account devices come first, so FirstOrDefault lookups by id prefer MyDevices.
        /// </summary>
        private IEnumerable<LanviRaDeviceItemViewModel> EnumerateDevices()
        {
            return MyDevices.Cast<LanviRaDeviceItemViewModel>().Concat(DiscoveredDevices);
        }

        /// <summary>
        /// 全量替换设备列表
        /// </summary>
        private void ApplyDeviceList(List<LanviRaDevice> devices)
        {
            // Replaces the whole list. It removes devices missing from the input, then updates or
            // adds each incoming device, re-applies the active send state to the ball, refreshes
            // status and exception state, and raises events. Duplicate ids in the input collapse
            // in this set.
            var incomingIds = devices.Select(device => device.Id).ToHashSet();

            // 1. 移除不再出现的设备
            var toRemove = _devicesByHostId
                .Where(pair => !incomingIds.Contains(pair.Key))
                .Select(pair => pair.Value)
                .ToList();

            foreach (var item in toRemove)
            {
                RemoveDeviceItem(item);
                _devicesByHostId.Remove(item.HostDeviceId);
            }

            // 2. 添加新设备或更新现有设备
            foreach (var model in devices)
            {
                if (_devicesByHostId.TryGetValue(model.Id, out var existing))
                {
                    // An item stays in place only while its account kind matches. A device that
                    // changes kind is rebuilt as the other type and moved to the other collection,
                    // carrying its transfer state with it.
                    if (model.IsSameAccountDevice && existing is LanviRaMyDeviceViewModel ||
                        !model.IsSameAccountDevice && existing is LanviRaDeviceViewModel)
                    {
                        // 同类型，就地更新
                        existing.UpdateFromModel(model);
                    }
                    else
                    {
                        var replacement = model.IsSameAccountDevice
                            ? (LanviRaDeviceItemViewModel)LanviRaMyDeviceViewModel.FromModel(model)
                            : LanviRaDeviceViewModel.FromModel(model);
                        replacement.CopyTransferStateFrom(existing);
                        ReplaceDeviceItem(existing, replacement);
                        _devicesByHostId[model.Id] = replacement;
                    }
                }
                else
                {
                    var created = model.IsSameAccountDevice
                        ? (LanviRaDeviceItemViewModel)LanviRaMyDeviceViewModel.FromModel(model)
                        : LanviRaDeviceViewModel.FromModel(model);
                    AddDeviceItem(created);
                    _devicesByHostId[model.Id] = created;
                }
            }

            // Re-applies the page's active send state through the device item, which may just have
            // been created or replaced, using that item's current ball text.
            if (!string.IsNullOrWhiteSpace(_sendingDeviceId) &&
                TransferVisualState is
                    not LanviRaTransferVisualState.Initial and
                    not LanviRaTransferVisualState.Ready)
            {
                var statusText =
                    EnumerateDevices().FirstOrDefault(
                        item => string.Equals(item.DeviceId, _sendingDeviceId, StringComparison.Ordinal))?
                        .TransferStatusText;
                SetTransferVisualState(
                    _sendingDeviceId,
                    TransferVisualState,
                    TransferStatusText ?? string.Empty,
                    deviceBallStatusText: statusText);
            }

            var totalCount = DiscoveredDevices.Count + MyDevices.Count;
            StatusText = totalCount > 0
                ? string.Format(Strings.LanviRa_DevicesFound, totalCount)
                : Strings.LanviRa_ScanningDevices;
            RefreshExceptionState();
            // Tells the device page that its device left the list.
            if (!string.IsNullOrWhiteSpace(_devicePageDeviceId) &&
                toRemove.Any(item =>
                    string.Equals(item.DeviceId, _devicePageDeviceId, StringComparison.Ordinal)))
            {
                CurrentDeviceRemoved?.Invoke(this, EventArgs.Empty);
            }

            // Raised after every applied list, whether or not anything changed.
            DeviceListChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? DeviceListChanged;

        private void AddDeviceItem(LanviRaDeviceItemViewModel item)
        {
            if (item is LanviRaMyDeviceViewModel myDevice)
            {
                MyDevices.Add(myDevice);
            }
            else if (item is LanviRaDeviceViewModel discoveredDevice)
            {
                DiscoveredDevices.Add(discoveredDevice);
            }
        }

        private void RemoveDeviceItem(LanviRaDeviceItemViewModel item)
        {
            if (item is LanviRaMyDeviceViewModel myDevice)
            {
                MyDevices.Remove(myDevice);
            }
            else if (item is LanviRaDeviceViewModel discoveredDevice)
            {
                DiscoveredDevices.Remove(discoveredDevice);
            }
        }

        /// <summary>
        /// Replaces in place when both items have the same kind, which keeps the position in the
        /// list. Otherwise it removes the old item and appends the replacement to the other
        /// collection.
        /// </summary>
        private void ReplaceDeviceItem(
            LanviRaDeviceItemViewModel existing,
            LanviRaDeviceItemViewModel replacement)
        {
            if (existing is LanviRaMyDeviceViewModel existingMyDevice &&
                replacement is LanviRaMyDeviceViewModel replacementMyDevice)
            {
                var index = MyDevices.IndexOf(existingMyDevice);
                if (index >= 0)
                    MyDevices[index] = replacementMyDevice;
                return;
            }

            if (existing is LanviRaDeviceViewModel existingDiscovered &&
                replacement is LanviRaDeviceViewModel replacementDiscovered)
            {
                var index = DiscoveredDevices.IndexOf(existingDiscovered);
                if (index >= 0)
                    DiscoveredDevices[index] = replacementDiscovered;
                return;
            }

            RemoveDeviceItem(existing);
            AddDeviceItem(replacement);
        }

        #endregion

        #region Transfer Operations

        /// <summary>
        /// Fetches the host's status snapshots, then its progress snapshots, each with its own
        /// timeout. Tasks in states from WaitInQueue through FileSending are rebuilt as send
        /// records or receiving balls. Tasks for unknown devices are skipped. Failures other than
        /// the caller's cancellation are logged, and the scan continues.
        /// </summary>
        private async Task RestoreActiveTaskSnapshotsAsync(CancellationToken cancellationToken)
        {
            try
            {
                var smartShare = SmartShareService.Instance;
                IReadOnlyList<LanviRaTaskStatusSnapshot> statuses =
                    await WithTimeout(
                        ct => smartShare.GetLanviRaTaskStatusSnapshotsAsync(ct),
                        SmartShareTaskSnapshotTimeout,
                        "GetLanviRaTaskStatusSnapshots",
                        cancellationToken);
                var progressByTask = LanviRaTaskProgressSnapshotIndex.Create(await WithTimeout(
                    ct => smartShare.GetLanviRaTaskProgressSnapshotsAsync(ct),
                    SmartShareTaskSnapshotTimeout,
                    "GetLanviRaTaskProgressSnapshots",
                    cancellationToken));

                // This is a range check on the enum's numeric order, so it depends on the active
                // states lying between these two values.
                foreach (var status in statuses.Where(snapshot =>
                             snapshot.State is >= LanviRaTaskState.WaitInQueue and
                             <= LanviRaTaskState.FileSending))
                {
                    if (!_devicesByHostId.TryGetValue(status.DeviceId, out var device))
                        continue;

                    // The same numeric id, written in the invariant-culture string form that
                    // device items and sessions use as DeviceId.
                    var displayDeviceId = status.DeviceId.ToString(CultureInfo.InvariantCulture);
                    // A task typed None counts as a receive only when the store holds a receive
                    // session for the same device and task id.
                    var isReceiveTask =
                        status.TaskType == LanviRaTaskType.Receive ||
                        status.TaskType == LanviRaTaskType.None &&
                        LanviRaTransferSessionStore.Instance
                            .GetForDevice(displayDeviceId)
                            .Any(session => session.TaskId == status.TaskId &&
                                            session.Direction == LanviRaTransferDirection.Receive);
                    if (status.TaskType == LanviRaTaskType.Send)
                    {
                        RestoreActiveSendTransferRecord(status, progressByTask);
                        // The ball is set directly rather than through
                        // SetDeviceTransferVisualState, so no clear timer is scheduled or
                        // cancelled here.
                        device.TransferVisualState = LanviRaTransferVisualState.Sending;
                        device.TransferStatusText =
                            GetRestoredSendDeviceBallStatusText(status.State);
                        if (progressByTask.TryGetValue(
                                (status.DeviceId, status.TaskId),
                                out var sendProgress) &&
                            sendProgress.TotalProgress > 0)
                        {
                            device.TransferProgress = CalculateProgress(
                                sendProgress.CurrentProgress,
                                sendProgress.TotalProgress);
                        }
                    }
                    else if (isReceiveTask)
                    {
                        var progress = progressByTask.TryGetValue(
                            (status.DeviceId, status.TaskId),
                            out var snapshot)
                            ? CalculateProgress(snapshot.CurrentProgress, snapshot.TotalProgress)
                            : 0d;
                        SetDeviceTransferVisualState(
                            displayDeviceId,
                            LanviRaTransferVisualState.Receiving,
                            progress,
                            Strings.LanviRa_DeviceBallReceiving);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || _disposed)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Warn(
                    "RestoreActiveTaskSnapshots failed: " +
                    $"{ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }
        }

        /// <summary>
        /// Rebuilds a record for an active send found in a snapshot, unless that send is already
        /// recorded. The text depends on the task state, and progress comes from the progress
        /// snapshot. Example: 300 of 1200 gives 25%.
        /// </summary>
        private void RestoreActiveSendTransferRecord(
            LanviRaTaskStatusSnapshot status,
            IReadOnlyDictionary<(uint DeviceId, int TaskId), LanviRaTaskProgressSnapshot> progressByTask)
        {
            if (status.TaskType != LanviRaTaskType.Send)
                return;

            var deviceId = status.DeviceId.ToString(CultureInfo.InvariantCulture);
            if (_transferRecords.Any(item =>
                    item.Direction == LanviRaTransferDirection.Send &&
                    LanviRaTransferIdentity.IsSameSendTransfer(
                        item.DeviceId,
                        item.TaskId,
                        deviceId,
                        status.TaskId)))
            {
                return;
            }

            var task = status.Task;
            // A missing task or a count of 0 is raised to 1.
            var fileCount = Math.Max(1, task?.FileCount ?? 0);
            var primaryFile = task?.Files.FirstOrDefault()?.FileName;
            if (string.IsNullOrWhiteSpace(primaryFile))
                primaryFile = task?.FilePath;
            if (string.IsNullOrWhiteSpace(primaryFile))
            {
                primaryFile = LanviRaFileCategoryHelper.GetSendTransferringTitle(
                    LanviRaFileCategoryHelper.Classify(task?.Files),
                    fileCount);
            }
            var totalBytes = Math.Max(0L, task?.FilesTotalSize ?? 0L);
            var category = LanviRaFileCategoryHelper.Classify(task?.Files);
            var item = new LanviRaTransferItemViewModel(
                deviceId,
                primaryFile,
                totalBytes > 0 ? FormatFileSize(totalBytes) : string.Empty,
                GetFileIcon(Path.GetExtension(primaryFile)),
                LanviRaTransferDirection.Send,
                fileCount,
                totalBytes)
            {
                TaskId = status.TaskId,
                StatusText = GetRestoredSendTaskStatusText(status.State, fileCount, category),
                VisualState = LanviRaTransferVisualState.Sending,
                CanCancel = true,
                FileCategory = category
            };
            if (progressByTask.TryGetValue(
                    (status.DeviceId, status.TaskId),
                    out var progress))
            {
                if (progress.TotalProgress > 0)
                    item.Progress = Math.Clamp(
                        (double)progress.CurrentProgress / progress.TotalProgress * 100d,
                        0d,
                        100d);
                // Byte counts are copied even when the total is 0; only the percentage needs a
                // positive total.
                item.UpdateProgressBytes(progress.CurrentProgress, progress.TotalProgress);
            }
            _transferRecords.Add(item);
            RefreshDevicePageTransfers();
            _log.Info(
                "Restored active LanviRa send task: " +
                $"device={AppLog.MaskMessage(deviceId)}, taskId={status.TaskId}, state={status.State}");
        }

        /// <summary>
        /// Status text for an active send. FileReceiving, FileSending and any state not listed get
        /// the transferring title.
        /// </summary>
        private static string GetRestoredSendTaskStatusText(
            LanviRaTaskState state,
            int fileCount,
            LanviRaFileCategory category = LanviRaFileCategory.Unknown) =>
            state switch
            {
                LanviRaTaskState.WaitInQueue or LanviRaTaskState.CreatingAccessPoint =>
                    LanviRaFileCategoryHelper.GetSendPreparingTitle(category, fileCount),
                LanviRaTaskState.WaitReceive =>
                    LanviRaFileCategoryHelper.GetSendWaitingTitle(category, fileCount),
                LanviRaTaskState.Connecting =>
                    Strings.LanviRa_EstablishingConnection,
                _ => LanviRaFileCategoryHelper.GetSendTransferringTitle(category, fileCount)
            };

        /// <summary>
        /// Multiplies in double, so large byte counts cannot overflow. Example: 750 of 1000 gives
        /// 75. A total of 0 or less gives 0, and a negative current gives 0.
        /// </summary>
        private static double CalculateProgress(long currentProgress, long totalProgress)
        {
            if (totalProgress <= 0)
                return 0;

            return Math.Clamp((double)currentProgress * 100 / totalProgress, 0, 100);
        }

        #endregion

        #region Exception State

        /// <summary>
        /// Queries Wi-Fi and then Bluetooth under one timeout linked to the caller's token. On
        /// success all three states are set. A timeout or an error makes all three unknown. The
        /// caller's own cancellation is rethrown.
        /// </summary>
        private async Task RefreshRadioStateAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The linked source cancels on either the caller's token or the timeout; the catch
                // filters below tell the two apart.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(SmartShareRadioStateTimeout);

                var smartShare = SmartShareService.Instance;
                var wifi = await smartShare.GetRadioStateAsync(HwRadioType.Wifi, timeoutCts.Token);
                var bluetooth = await smartShare.GetRadioStateAsync(HwRadioType.Bluetooth, timeoutCts.Token);

                _wifiState = wifi;
                _bluetoothState = bluetooth;
                _combinedRadioState = wifi && bluetooth;
                IsWifiEnabled = wifi;
                IsBluetoothEnabled = bluetooth;
                _log.Info($"LanviRa radio state: WiFi={wifi}, Bluetooth={bluetooth}");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || _disposed)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                _wifiState = null;
                _bluetoothState = null;
                _combinedRadioState = null;
                _log.Warn($"LanviRa radio state query timed out after {SmartShareRadioStateTimeout.TotalSeconds:0.#}s");
            }
            catch (Exception ex)
            {
                _wifiState = null;
                _bluetoothState = null;
                _combinedRadioState = null;
                _log.Warn(
                    "LanviRa radio state query failed: " +
                    $"{ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }

            RefreshExceptionState();
        }

        /// <summary>
        /// Runs on the UI thread, where it reads the collections. It asks LanviRaPageStateResolver
        /// for the page state and raises notifications only when the state changes.
        /// </summary>
        private void RefreshExceptionState()
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(RefreshExceptionState);
                return;
            }

            var deviceCount = DiscoveredDevices.Count + MyDevices.Count;
            var nextState = LanviRaPageStateResolver.Resolve(
                SmartShareService.Instance.IsConnected,
                _lanviRaFeatureEnabled,
                _combinedRadioState,
                _wifiState,
                _bluetoothState,
                deviceCount);
            if (ExceptionState == nextState)
                return;

            _log.Info($"RefreshExceptionState: {ExceptionState} -> {nextState}, " +
                      $"deviceCount={deviceCount}, feature={_lanviRaFeatureEnabled}, " +
                      $"radio={_combinedRadioState}, wifi={_wifiState}, bt={_bluetoothState}");
            ExceptionState = nextState;
            OnPropertyChanged(nameof(ShowExceptionPage));
            OnPropertyChanged(nameof(ShowExceptionActionButton));
        }

        /// <summary>
        /// Reconnects without a token, then tries to repair the radios when any is known off or the
        /// page already shows RadioOff. Repair and refresh share a 10-second budget. Errors are
        /// only logged, and a scan is started afterwards in every case except disposal at entry.
        /// </summary>
        public async Task RecoverExceptionStateAsync()
        {
            if (_disposed) return;
            try
            {
                if (!SmartShareService.Instance.IsConnected)
                    await SmartShareService.Instance.ConnectAsync(cancellationToken: default);

                if (_combinedRadioState is false || _wifiState is false ||
                    _bluetoothState is false || ExceptionState == LanviRaExceptionState.RadioOff)
                {
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await SmartShareService.Instance.RepairHwRadioAsync(timeoutCts.Token);
                    await RefreshRadioStateAsync(timeoutCts.Token);
                }
            }
            catch (Exception ex)
            {
                _log.Warn(
                    "RecoverExceptionState failed before scan: " +
                    $"{ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }

            await StartScanAsync();
        }

        // 等异步操作返回结果
        private static async Task<T> WithSoftTimeout<T>(Task<T> task, TimeSpan timeout, string operationName, CancellationToken cancellationToken = default)
        {
            var delayTask = Task.Delay(timeout, cancellationToken);
            var completedTask = await Task.WhenAny(task, delayTask);

            if (ReferenceEquals(completedTask, task))
            {
                return await task;
            }

            if (delayTask.IsCanceled || cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            // 超时后后台任务继续运行，结束时只记录单行日志
            _ = task.ContinueWith(
                t =>
                {
                    if (t.IsFaulted)
                    {
                        _log.Warn(
                            $"{operationName} completed after soft timeout with error: " +
                            $"{AppLog.MaskMessage(t.Exception?.GetBaseException().Message)}");
                        return;
                    }

                    if (t.IsCanceled)
                    {
                        _log.Warn($"{operationName} cancelled after soft timeout");
                        return;
                    }

                    _log.Info($"{operationName} completed after soft timeout");
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

            throw new TimeoutException(
                $"{operationName} still running after {timeout.TotalSeconds:0.#}s");
        }

        /// <summary>
        /// The operation receives a token linked to the caller's token and to an internal timeout
        /// source. The delay uses only the caller's token. Example with 3 s: an operation done at 1
        /// s returns its result; one still running at 3 s is cancelled through the linked token and
        /// a TimeoutException is thrown.
        /// </summary>
        private static async Task<T> WithTimeout<T>(
            Func<CancellationToken, Task<T>> taskFactory,
            TimeSpan timeout,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            using var timeoutCts = new CancellationTokenSource();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            var task = taskFactory(linkedCts.Token);
            var delayTask = Task.Delay(timeout, cancellationToken);
            var completedTask = await Task.WhenAny(task, delayTask);
            if (ReferenceEquals(completedTask, task))
            {
                return await task;
            }

            // Cancels the operation's token whichever way the race was lost.
            timeoutCts.Cancel();
            // The delay also completes when the caller cancels, so a cancelled delay or token
            // means the caller cancelled, not that time ran out.
            if (delayTask.IsCanceled || cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            // 显式传 CancellationToken.None，后台任务结束时只记录单行日志
            _ = task.ContinueWith(
                static (t, state) =>
                {
                    // A static lambda receives its values through the state tuple rather than
                    // capturing them.
                    var (token, source, operation) = ((CancellationToken, AppLogger, string))state!;

                    if (t.IsFaulted)
                    {
                        source.Warn(
                            $"{operation} completed after timeout with error: " +
                            $"{AppLog.MaskMessage(t.Exception?.GetBaseException().Message)}");
                        return;
                    }

                    if (t.IsCanceled)
                    {
                        source.Info($"{operation} cancelled after timeout");
                        return;
                    }

                    source.Warn($"{operation} completed after timeout");
                },
                state: (cancellationToken, _log, operationName),
                cancellationToken: CancellationToken.None,
                continuationOptions: TaskContinuationOptions.ExecuteSynchronously,
                scheduler: TaskScheduler.Default);
            throw new TimeoutException($"{operationName} timed out after {timeout.TotalSeconds:0.#}s");
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Idempotent. It clears ActiveInstance if it is this instance, cancels the scan, every
        /// pending ball clear and the statistics job, removes each handler the constructor added,
        /// and clears finished store sessions and the local records.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (ReferenceEquals(ActiveInstance, this))
                ActiveInstance = null;

            // 取消扫描
            _scanCts?.Cancel();
            _scanCts?.Dispose();
            _scanCts = null;

            foreach (var cts in _clearDeviceBallCtsByDeviceId.Values)
            {
                cts.Cancel();
                cts.Dispose();
            }
            _clearDeviceBallCtsByDeviceId.Clear();
            CancelFileStatistics();

            // 取消 SmartShareService 事件订阅
            var ss = SmartShareService.Instance;
            ss.ConnectionStateChanged -= OnConnectionStateChanged;
            ss.WiFiStateChanged -= OnWiFiStateChanged;
            ss.BluetoothStateChanged -= OnBluetoothStateChanged;
            ss.LanviRaDeviceListChanged -= OnLanviRaDeviceListChanged;
            ss.LanviRaCombinedRadioStateChanged -= OnLanviRaCombinedRadioStateChanged;
            ss.LanviRaCreateSendTaskResult -= OnLanviRaCreateSendTaskResult;
            ss.LanviRaTaskCreated -= OnLanviRaTaskCreated;
            ss.LanviRaTransferTaskCreated -= OnLanviRaTransferTaskCreated;
            ss.LanviRaIncomingTaskArrived -= OnLanviRaIncomingTaskArrived;
            ss.LanviRaTaskStateChanged -= OnLanviRaTaskStateChanged;
            ss.LanviRaTaskProgress -= OnLanviRaTaskProgress;
            ss.LanviRaTransferTaskProgress -= OnLanviRaTransferTaskProgress;
            ss.LanviRaTaskSucceeded -= OnLanviRaTaskSucceeded;
            ss.LanviRaTransferTaskSucceeded -= OnLanviRaTransferTaskSucceeded;
            ss.LanviRaTransferTaskStateChanged -= OnLanviRaTransferTaskStateChanged;
            ss.LanviRaTransferTaskFailed -= OnLanviRaTaskFailed;
            ss.LanviRaDialogRequested -= OnLanviRaDialogRequested;
            LanviRaTransferSessionStore.Instance.SessionAdded -= OnReceiveSessionAdded;
            LanviRaTransferSessionStore.Instance.SessionUpdated -= OnReceiveSessionUpdated;
            LanviRaTransferSessionStore.Instance.SessionRemoved -= OnReceiveSessionRemoved;
            LanviRaTransferSessionStore.Instance.ClearFinishedSessions();
            DevicePageTransfers.Clear();
            _transferRecords.Clear();
            _receiveTransferItems.Clear();
        }

        #endregion
        #region file operation 
        // ViewModel 中的相关属性
        [ObservableProperty]
        private string? _selectedFileName;

        /// <summary>
        /// First selected path for file-picker selections; null for context-menu selections.
        /// </summary>
        [ObservableProperty]
        private string? _selectedFilePath;

        [ObservableProperty]
        private string? _selectedFileSize;

        /// <summary>待传输内容来源。</summary>
        public LanviRaSelectedFileSource SelectedFileSource { get; private set; }


        [ObservableProperty]
        private ImageSource? _selectedFileIcon;

        [ObservableProperty]
        private bool _hasSelectedFile;

        /// <summary>
        /// The device page's visibility flags depend on HasSelectedFile.
        /// </summary>
        partial void OnHasSelectedFileChanged(bool value) => NotifyDevicePageContentStateChanged();

        public IReadOnlyList<string> SelectedFilePaths => _selectedFilePaths;

        /// <summary>
        /// A plain property, so every change raises its notification by hand.
        /// </summary>
        public int SelectedFileCount => _selectedFileCount;

        /// <summary>
        /// Computed from ExceptionState; RefreshExceptionState raises its notification.
        /// </summary>
        public bool ShowExceptionPage => ExceptionState != LanviRaExceptionState.None;

        public bool ShowExceptionActionButton =>
            ExceptionState is LanviRaExceptionState.ServiceDisconnected or LanviRaExceptionState.RadioOff;

        public event EventHandler? CurrentDeviceRemoved;

        /// <summary>
        /// The transfer area appears once a file is selected or any row exists.
        /// </summary>
        public bool ShouldShowDevicePageTransfers => HasSelectedFile || DevicePageTransfers.Count > 0;
        public bool ShouldShowDevicePageFileSelector => true;
        /// <summary>
        /// The drop prompt shows only when nothing is listed and nothing has been listed since the
        /// page opened.
        /// </summary>
        public bool ShouldShowDevicePageFileDropPrompt => !ShouldShowDevicePageTransfers && !_devicePageHadTransferRecord;

        /// <summary>
        /// Ignored during a transfer, because the send in progress refers to the current selection.
        /// </summary>
        [RelayCommand]
        private void ClearSelectedFile()
        {
            if (IsTransferring)
            {
                return;
            }

            ClearSelectedFileState();
            ResetTransferState();
            _log.Info("Selected file cleared");
        }

        /// <summary>
        /// Resets every selection field and raises notifications for the plain properties. A
        /// statistics job still in flight is stopped by its cancelled token, which its UI callback
        /// checks.
        /// </summary>
        private void ClearSelectedFileState()
        {
            CancelFileStatistics();
            _selectedFilePaths.Clear();
            OnPropertyChanged(nameof(SelectedFilePaths));
            _currentMenuSelection = null;
            SelectedFileName = null;
            SelectedFilePath = null;
            SelectedFileSize = null;
            SelectedFileIcon = null;
            SelectedFileSource = LanviRaSelectedFileSource.None;
            _selectedFileCount = 0;
            OnPropertyChanged(nameof(SelectedFileCount));
            HasSelectedFile = false;
        }

        /// <summary>
        /// After a cancellation, the drop prompt may reappear once the page has no rows left.
        /// </summary>
        private void ClearSelectedFileAfterCancellation()
        {
            ClearSelectedFileState();
            if (DevicePageTransfers.Count == 0)
                _devicePageHadTransferRecord = false;
            NotifyDevicePageContentStateChanged();
        }

        [RelayCommand]
        public Task CancelTransferAsync() => CancelTransfer();

        /// <summary>
        /// Cancels either the given record or the current send. It needs a cancellable record, a
        /// device and a positive task id, and only one cancel can be pending at a time. The finally
        /// block settles the local state whatever the host answered.
        /// </summary>
        private async Task CancelTransfer(LanviRaTransferItemViewModel? requestedItem = null)
        {
            var deviceId = requestedItem?.DeviceId ?? _sendingDeviceId;
            var taskId = requestedItem is { TaskId: > 0 }
                ? requestedItem.TaskId
                : _currentTaskId;
            var targetItem = requestedItem ?? _currentTransferItem;
            if (targetItem == null ||
                !targetItem.CanCancel ||
                string.IsNullOrWhiteSpace(deviceId) ||
                taskId <= 0)
            {
                _log.Info("CancelTransfer ignored: transfer item not found or not cancellable");
                return;
            }

            if (_cancelRequested)
            {
                return;
            }

            _cancelRequested = true;
            _cancelledDeviceId = deviceId;
            if (taskId > 0)
            {
                _cancelPendingTaskId = taskId;
            }

            var cancelSucceeded = false;

            try
            {
                if (taskId > 0)
                {
                    // The host's raw reply is parsed into a success flag; a rejected reply ends
                    // the attempt here, and the finally block still runs.
                    var rawResult = await SmartShareService.Instance.CancelLanviRaTaskAsync(deviceId, taskId);
                    cancelSucceeded = SmartShareProtocol.ParseOkResult(rawResult);
                    _log.Info(
                        $"CancelTransfer: device={AppLog.MaskMessage(deviceId)}, taskId={taskId}, " +
                        $"success={cancelSucceeded}, response={AppLog.MaskMessage(rawResult)}");
                    if (!cancelSucceeded)
                    {
                        _log.Warn($"CancelTransfer rejected by Host: taskId={taskId}");
                        return;
                    }
                }
                else
                {
                    _log.Info(
                        $"CancelTransfer deferred until task id is available: device=" +
                        $"{AppLog.MaskMessage(deviceId)}");
                    return;
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"CancelTransfer RPC failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }
            finally
            {
                // A send that succeeded while the request was pending keeps its success record;
                // only the cancel flags are reset.
                if (targetItem.IsSucceeded)
                {
                    ResetCancellationRequest();
                    _log.Info(
                        $"CancelTransfer completed after task success, keep success record: taskId={taskId}");
                }
                else if (cancelSucceeded)
                {
                    // 这里直接走本地取消流程，避免重复处理 Host 后续状态变化。
                    if (taskId > 0)
                    {
                        // Remembered so that host callbacks arriving after the cancel are dropped.
                        _cancelledTaskId = taskId;
                    }

                    // When no send is current, or the cancelled record is the current send, the
                    // whole transfer state and the selection are reset. Cancelling some other
                    // record only clears the cancel flags, so the current send continues.
                    var isCurrentTransfer = _currentTransferItem == null ||
                                            ReferenceEquals(targetItem, _currentTransferItem);
                    RemoveTransferRecordByIdentity(deviceId, taskId);
                    if (isCurrentTransfer)
                    {
                        ClearSelectedFileState();
                        ResetTransferState();
                    }
                    else
                    {
                        ResetCancellationRequest();
                    }
                    // Set after the reset because ResetTransferState clears every ball.
                    SetDeviceTransferVisualState(
                        deviceId,
                        LanviRaTransferVisualState.Canceled,
                        deviceBallStatusText: Strings.LanviRa_DeviceBallSendCanceled);
                    _log.Info($"CancelTransfer succeeded: taskId={taskId}");
                }
                else if (taskId > 0)
                {
                    ResetCancellationRequest();
                }
            }
        }

        /// <summary>
        /// Sends the cancel for a task whose id arrived after the user asked to cancel. The record
        /// is captured before the await so that a success reported in the meantime can be detected
        /// and kept.
        /// </summary>
        private async Task CancelTaskAfterCreateAsync(string deviceId, int taskId)
        {
            if (string.IsNullOrWhiteSpace(deviceId) || taskId <= 0)
            {
                return;
            }

            var transferItem = _currentTransferItem;
            try
            {
                var rawResult = await SmartShareService.Instance.CancelLanviRaTaskAsync(deviceId, taskId);
                var success = SmartShareProtocol.ParseOkResult(rawResult);
                _log.Info(
                    $"CancelTransfer deferred: device={AppLog.MaskMessage(deviceId)}, taskId={taskId}, " +
                    $"success={success}, response={AppLog.MaskMessage(rawResult)}");
                if (transferItem?.IsSucceeded == true)
                {
                    ResetCancellationRequest();
                    _log.Info(
                        $"CancelTransfer deferred completed after task success, keep success record: taskId={taskId}");
                    return;
                }
                if (success)
                {
                    _cancelledTaskId = taskId;
                    RemoveTransferRecordByIdentity(deviceId, taskId);
                    ClearSelectedFileAfterCancellation();
                    ResetTransferState();
                    SetDeviceTransferVisualState(
                        deviceId,
                        LanviRaTransferVisualState.Canceled,
                        deviceBallStatusText: Strings.LanviRa_DeviceBallSendCanceled);
                    _log.Info($"CancelTransfer deferred succeeded, selected file cleared: taskId={taskId}");
                }
                else
                {
                    ResetCancellationRequest();
                    _log.Warn($"CancelTransfer deferred rejected by Host: taskId={taskId}");
                }
            }
            catch (Exception ex)
            {
                ResetCancellationRequest();
                _log.Warn(
                    "CancelTransfer deferred RPC failed: " +
                    $"{ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }
        }

        /// <summary>
        /// Only positive ids count, so 0 never matches a missing cancellation.
        /// </summary>
        private bool IsCancelledTask(int taskId) =>
            _cancelledTaskId > 0 && taskId > 0 && taskId == _cancelledTaskId;

        /// <summary>
        /// Starts a send unless one is already active. It resolves the device, checks the
        /// selection, resets tracking, creates the record, then asks the host to create the task.
        /// The display name and icon passed in are replaced by the device's own values.
        /// </summary>
        public async Task SendFileToDeviceAsync(string deviceId, string deviceDisplayName, string deviceIconKey)
        {
            if (IsTransferring)
            {
                _log.Info("SendFileToDevice ignored because a transfer is already active");
                return;
            }

            if (!TryGetDeviceTarget(deviceId, out var resolvedDeviceId, out var deviceName, out var iconKey))
            {
                TransferStatusText = Strings.LanviRa_SendFailed;
                TransferErrorText = Strings.LanviRa_SendFailedNoDevice;
                TransferVisualState = LanviRaTransferVisualState.Failed;
                _log.Warn($"SendFileToDevice: target device is unavailable, device={AppLog.MaskDeviceId(deviceId)}");
                return;
            }

            deviceId = resolvedDeviceId;
            deviceDisplayName = deviceName;
            deviceIconKey = iconKey;

            if (!HasSelectedFile)
            {
                TransferStatusText = Strings.LanviRa_SelectFileFirst;
                TransferErrorText = TransferStatusText;
                _log.Warn("SendFileToDevice: no file selected");
                return;
            }

            var source = SelectedFileSource;
            if (source == LanviRaSelectedFileSource.FileSelector &&
                (_selectedFilePaths.Count == 0 || _selectedFilePaths.Any(path => !File.Exists(path) && !Directory.Exists(path))))
            {
                TransferErrorText = Strings.LanviRa_FileNotExist;
                SetTransferVisualState(
                    deviceId,
                    LanviRaTransferVisualState.Failed,
                    Strings.LanviRa_SendFailed);
                _log.Warn($"SendFileToDevice: selected file list contains a missing file, count={_selectedFilePaths.Count}");
                return;
            }
            if (source == LanviRaSelectedFileSource.None)
            {
                TransferErrorText = Strings.LanviRa_UnknownFileSource;
                SetTransferVisualState(
                    deviceId,
                    LanviRaTransferVisualState.Failed,
                    Strings.LanviRa_SendFailed);
                _log.Warn("SendFileToDevice: selected file source is unavailable");
                return;
            }

            // Clearing the cancel fields, including _cancelledTaskId, keeps the previous task's
            // cancellation from affecting this send.
            _sendingDeviceId = deviceId;
            _currentTaskId = 0;
            _pendingFailedTaskKey = null;
            _currentSendFileCount = Math.Max(1, _selectedFileCount);
            _currentSendFileCategory = LanviRaFileCategoryHelper.ClassifyByPaths(_selectedFilePaths);
            _currentTransferSelectionVersion = _selectionVersion;
            _cancelRequested = false;
            _cancelledTaskId = 0;
            _cancelPendingTaskId = 0;
            _cancelledDeviceId = null;
            var selectedPathsSnapshot = _selectedFilePaths.ToArray();
            // Example: C:\a\x.txt and C:\a\y.txt give C:\a. C:\a\x.txt and C:\b\y.txt give an
            // empty string, which is rejected below when there is more than one file.
            var parentDirectory = source == LanviRaSelectedFileSource.FileSelector
                ? GetCommonParentDirectory(selectedPathsSnapshot)
                : string.Empty;
            if (source == LanviRaSelectedFileSource.FileSelector &&
                selectedPathsSnapshot.Length > 1 &&
                string.IsNullOrEmpty(parentDirectory))
            {
                TransferErrorText = Strings.LanviRa_MultipleParentDirectoriesNotSupported;
                SetTransferVisualState(
                    deviceId,
                    LanviRaTransferVisualState.Failed,
                    Strings.LanviRa_SendFailed);
                _log.Warn(
                    $"SendFileToDevice rejected multiple parent directories: count={selectedPathsSnapshot.Length}");
                return;
            }
            TransferErrorText = null;
            TransferProgress = 0;
            TransferStatusText = LanviRaFileCategoryHelper.GetSendPreparingTitle(_currentSendFileCategory, _currentSendFileCount);
            IsTransferring = true;
            // The record is created before the host call, so callbacks that arrive while the call
            // is pending can find it.
            _currentTransferItem = new LanviRaTransferItemViewModel(
                deviceId,
                SelectedFileName ?? string.Empty,
                SelectedFileSize ?? string.Empty,
                SelectedFileIcon,
                LanviRaTransferDirection.Send,
                _currentSendFileCount)
            {
                StatusText = TransferStatusText,
                VisualState = LanviRaTransferVisualState.Sending,
                FileCategory = _currentSendFileCategory
            };
            _transferRecords.Add(_currentTransferItem);
            RefreshDevicePageTransfers();
            SetTransferVisualState(
                deviceId,
                LanviRaTransferVisualState.Sending,
                TransferStatusText,
                deviceBallStatusText: Strings.LanviRa_DeviceBallSendWaiting);
            _log.Info(
                $"SendFileToDevice: device={deviceDisplayName}, source={source}, " +
                $"file={AppLog.MaskPath(SelectedFileName)}, fileCount={_currentSendFileCount}, parentDir={AppLog.MaskPath(parentDirectory)}");

            try
            {
                SetTransferVisualState(
                    deviceId,
                    LanviRaTransferVisualState.Sending,
                    Strings.LanviRa_EstablishingConnection,
                    deviceBallStatusText: Strings.LanviRa_DeviceBallSendWaiting);

                string rawResult;
                if (source == LanviRaSelectedFileSource.ExplorerContextMenu)
                {
                    // A context-menu send passes only the device; the host already holds the
                    // selection.
                    rawResult = await SmartShareService.Instance.CreateLanviRaSendTaskFromMenuAsync(deviceId);
                    _log.Info($"CreateLanviRaSendTaskFromMenu response: {rawResult}");
                }
                else
                {
                    rawResult = await SmartShareService.Instance.CreateLanviRaSendTaskAsync(
                        deviceId,
                        parentDirectory,
                        3,
                        selectedPathsSnapshot);
                    _log.Info($"CreateLanviRaSendTask response: {rawResult}");
                }

                if (!SmartShareProtocol.ParseOkResult(rawResult))
                {
                    MarkCurrentTransferFailed(Strings.LanviRa_CreateTaskFailed);
                    _log.Warn("CreateLanviRaSendTask rejected by Host");
                    return;
                }

                // Moves to the waiting state only while the status still shows one of the two
                // starting texts. A callback handled during the await may already have advanced
                // it.
                if (IsTransferring && TransferStatusText is
                        var currentStatusText &&
                    (currentStatusText == LanviRaFileCategoryHelper.GetSendPreparingTitle(_currentSendFileCategory, _currentSendFileCount) ||
                     currentStatusText == Strings.LanviRa_EstablishingConnection))
                {
                    SetTransferVisualState(
                        deviceId,
                        LanviRaTransferVisualState.Sending,
                        LanviRaFileCategoryHelper.GetSendWaitingTitle(_currentSendFileCategory, _currentSendFileCount),
                        Strings.LanviRa_WaitingForReceive,
                        deviceBallStatusText: Strings.LanviRa_DeviceBallSendWaiting);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the create call fails the send with a general message.
                _log.Warn($"CreateLanviRaSendTask failed: {AppLog.MaskMessage(ex.Message)}");
                MarkCurrentTransferFailed(LanviRaErrorDescription.SendFailed);
            }
        }

        public void ResetTransferStateManual()
        {
            ResetTransferState();
            _log.Info("Transfer state reset by user");
        }

        /// <summary>
        /// Clears the send tracking and every device ball. The page returns to Ready when a file is
        /// still selected and to Initial when none is.
        /// </summary>
        private void ResetTransferState()
        {
            IsTransferring = false;
            TransferProgress = 0;
            TransferStatusText = null;
            TransferErrorText = null;
            TransferVisualState = HasSelectedFile ? LanviRaTransferVisualState.Ready : LanviRaTransferVisualState.Initial;
            _currentTaskId = 0;
            _sendingDeviceId = null;
            _currentTransferItem = null;
            _pendingFailedTaskKey = null;
            ResetCancellationRequest();
            ClearAllDeviceTransferStates();
        }

        /// <summary>
        /// Opening a device page drops that device's finished rows and then rebuilds the list.
        /// </summary>
        public void SetDevicePageTarget(string? deviceId)
        {
            _devicePageDeviceId = deviceId;
            _devicePageHadTransferRecord = false;
            ClearFinishedTransferRecordsForDevice(deviceId);
            RefreshDevicePageTransfers();
        }

        public void LeaveDevicePage()
        {
            _log.Info(
                "LeaveDevicePage: " +
                $"deviceId={AppLog.MaskDeviceId(_devicePageDeviceId)}, " +
                $"transferRecords={_transferRecords.Count}, " +
                $"receiveItems={_receiveTransferItems.Count}");
            _devicePageDeviceId = null;
            _devicePageHadTransferRecord = false;
            // Only finished send states are pruned. Sending records, and with them records of
            // sends still in progress, stay in _transferRecords.
            _transferRecords.RemoveAll(item =>
                item.VisualState is LanviRaTransferVisualState.Succeeded
                    or LanviRaTransferVisualState.Failed
                    or LanviRaTransferVisualState.Rejected
                    or LanviRaTransferVisualState.Busy
                    or LanviRaTransferVisualState.Canceled);
            LanviRaTransferSessionStore.Instance.ClearFinishedSessions();
            // Receive rows whose session is gone from the store are dropped as well.
            foreach (var key in _receiveTransferItems.Keys
                         .Where(key => LanviRaTransferSessionStore.Instance.Find(key) == null)
                         .ToArray())
                _receiveTransferItems.Remove(key);
            DevicePageTransfers.Clear();
            NotifyDevicePageContentStateChanged();
        }

        /// <summary>
        /// A send can be cancelled only while it is active, its record is Sending, and its target
        /// device is known.
        /// </summary>
        public bool CanCancelCurrentTransfer()
        {
            // 只检查是否有正在进行的发送任务
            return IsTransferring &&
                   _currentTransferItem?.VisualState == LanviRaTransferVisualState.Sending &&
                   !string.IsNullOrWhiteSpace(_sendingDeviceId);
        }

        /// <summary>
        /// Removes every record for the device that is not Sending, clears the device's finished
        /// store sessions, and drops receive rows whose session no longer exists.
        /// </summary>
        private void ClearFinishedTransferRecordsForDevice(string? deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }

            foreach (var item in _transferRecords
                         .Where(item =>
                             string.Equals(item.DeviceId, deviceId, StringComparison.Ordinal) &&
                             item.VisualState != LanviRaTransferVisualState.Sending)
                         .ToArray())
            {
                RemoveTransferRecord(item);
            }
            LanviRaTransferSessionStore.Instance.ClearFinishedSessions(deviceId);
            foreach (var item in _receiveTransferItems
                         .Where(pair =>
                             string.Equals(pair.Key.DeviceId, deviceId, StringComparison.Ordinal) &&
                             LanviRaTransferSessionStore.Instance.Find(pair.Key) == null)
                         .Select(pair => pair.Value)
                         .ToArray())
                _receiveTransferItems.Remove(new LanviRaTaskKey(item.DeviceId, item.TaskId));
        }

        /// <summary>
        /// Rebuilds the page list: send records in insertion order first, then one receive row per
        /// store session for the open device. This method sets the had-record flag but never clears
        /// it.
        /// </summary>
        private void RefreshDevicePageTransfers()
        {
            DevicePageTransfers.Clear();
            if (string.IsNullOrWhiteSpace(_devicePageDeviceId))
                return;

            foreach (var item in _transferRecords.Where(item =>
                         string.Equals(item.DeviceId, _devicePageDeviceId, StringComparison.Ordinal)))
            {
                DevicePageTransfers.Add(item);
            }
            foreach (var session in LanviRaTransferSessionStore.Instance.GetForDevice(_devicePageDeviceId))
            {
                var item = GetOrCreateReceiveTransferItem(session);
                if (!DevicePageTransfers.Contains(item))
                    DevicePageTransfers.Add(item);
            }
            if (DevicePageTransfers.Count > 0)
                _devicePageHadTransferRecord = true;
            NotifyDevicePageContentStateChanged();
        }

        /// <summary>
        /// Added and updated sessions are handled the same way.
        /// </summary>
        private void OnReceiveSessionAdded(object? sender, LanviRaTransferSession session) =>
            OnReceiveSessionUpdated(sender, session);

        /// <summary>
        /// Refreshes or creates the session's row. It also adds the row to the page when the page
        /// shows that session's device and the row is not listed yet.
        /// </summary>
        private void OnReceiveSessionUpdated(object? sender, LanviRaTransferSession session)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(() => OnReceiveSessionUpdated(sender, session));
                return;
            }

            var item = GetOrCreateReceiveTransferItem(session);
            if (string.Equals(_devicePageDeviceId, session.DeviceId, StringComparison.Ordinal) &&
                !DevicePageTransfers.Contains(item))
            {
                DevicePageTransfers.Add(item);
                _devicePageHadTransferRecord = true;
                NotifyDevicePageContentStateChanged();
            }
        }

        /// <summary>
        /// Removes the row only when it was tracked; the had-record flag resets once the page list
        /// is empty.
        /// </summary>
        private void OnReceiveSessionRemoved(object? sender, LanviRaTransferSession session)
        {
            if (!Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                Application.Current!.Dispatcher.BeginInvoke(() => OnReceiveSessionRemoved(sender, session));
                return;
            }

            if (_receiveTransferItems.Remove(session.Key, out var item))
            {
                DevicePageTransfers.Remove(item);
                if (DevicePageTransfers.Count == 0)
                    _devicePageHadTransferRecord = false;
                NotifyDevicePageContentStateChanged();
            }
        }

        /// <summary>
        /// One row per session key, created on first sight and refreshed from the session on every
        /// call, including the icon.
        /// </summary>
        private LanviRaTransferItemViewModel GetOrCreateReceiveTransferItem(LanviRaTransferSession session)
        {
            if (!_receiveTransferItems.TryGetValue(session.Key, out var item))
            {
                item = new LanviRaTransferItemViewModel(
                    session.DeviceId, session.FileName, session.FileSizeText,
                    GetReceiveIcon(session),
                    LanviRaTransferDirection.Receive);
                _receiveTransferItems[session.Key] = item;
            }

            item.UpdateFromSession(session, GetReceiveIcon(session));
            return item;
        }

        /// <summary>
        /// Send rows go through CancelTransfer. For a receive row, local cancellation is marked
        /// before the host call so that state events arriving during the call are read as local,
        /// and the mark is undone if the host rejects the cancel or the call throws.
        /// </summary>
        public async Task CancelTransferItemAsync(LanviRaTransferItemViewModel transferItem)
        {
            if (!CanCancelTransferItem(transferItem))
            {
                return;
            }

            if (transferItem.Direction == LanviRaTransferDirection.Send)
            {
                await CancelTransfer(transferItem);
                return;
            }

            var key = new LanviRaTaskKey(transferItem.DeviceId, transferItem.TaskId);
            LanviRaReceiveNotificationService.MarkLocalCancellation(key);
            LanviRaTransferSessionStore.Instance.MarkCancelling(key);
            try
            {
                var rawResult = await SmartShareService.Instance.CancelLanviRaTaskAsync(
                    transferItem.DeviceId,
                    transferItem.TaskId);
                if (!SmartShareProtocol.ParseOkResult(rawResult))
                {
                    LanviRaReceiveNotificationService.ClearLocalCancellation(key);
                    LanviRaTransferSessionStore.Instance.MarkCancelFailed(key);
                    _log.Warn($"Cancel receive item rejected by Host: taskId={transferItem.TaskId}");
                }
            }
            catch (Exception ex)
            {
                LanviRaReceiveNotificationService.ClearLocalCancellation(key);
                LanviRaTransferSessionStore.Instance.MarkCancelFailed(key);
                _log.Warn(
                    "Cancel receive item failed: " +
                    $"{ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }
        }

        /// <summary>
        /// A null row, a row that cannot be cancelled, or a non-positive task id all give false.
        /// </summary>
        public bool CanCancelTransferItem(LanviRaTransferItemViewModel? transferItem) =>
            transferItem is { CanCancel: true, TaskId: > 0 };

        /// <summary>
        /// Receive rows are removed through the store, and the store's removal event then drops the
        /// row. Send rows are removed directly. With no transfer running and no rows left, the
        /// selection is cleared as well.
        /// </summary>
        public void RemoveTransferItem(LanviRaTransferItemViewModel transferItem)
        {
            if (!transferItem.CanRemove)
            {
                return;
            }

            if (transferItem.Direction == LanviRaTransferDirection.Receive)
            {
                LanviRaTransferSessionStore.Instance.Remove(
                    new LanviRaTaskKey(transferItem.DeviceId, transferItem.TaskId));
            }
            else
            {
                RemoveTransferRecord(transferItem);
            }
            if (!IsTransferring && DevicePageTransfers.Count == 0)
            {
                ClearSelectedFileState();
                _devicePageHadTransferRecord = false;
                NotifyDevicePageContentStateChanged();
            }

            _log.Info($"Transfer record removed: direction={transferItem.Direction}, " +
                      $"taskId={transferItem.TaskId}");
        }

        /// <summary>
        /// Removes the record from both lists and forgets it as the current send when it was that
        /// send.
        /// </summary>
        private void RemoveTransferRecord(LanviRaTransferItemViewModel? transferItem)
        {
            if (transferItem == null) return;

            _transferRecords.Remove(transferItem);
            DevicePageTransfers.Remove(transferItem);
            if (DevicePageTransfers.Count == 0)
            {
                _devicePageHadTransferRecord = false;
            }
            NotifyDevicePageContentStateChanged();

            if (ReferenceEquals(_currentTransferItem, transferItem))
                _currentTransferItem = null;
        }

        /// <summary>
        /// The matches are copied to an array first because RemoveTransferRecord changes
        /// _transferRecords.
        /// </summary>
        private void RemoveTransferRecordByIdentity(string? deviceId, int taskId)
        {
            foreach (var item in _transferRecords.Where(item =>
                         item.Direction == LanviRaTransferDirection.Send &&
                         LanviRaTransferIdentity.IsSameSendTransfer(
                             item.DeviceId,
                             item.TaskId,
                             deviceId,
                             taskId)).ToArray())
            {
                RemoveTransferRecord(item);
            }
        }

        private void NotifyDevicePageContentStateChanged()
        {
            OnPropertyChanged(nameof(ShouldShowDevicePageTransfers));
            OnPropertyChanged(nameof(ShouldShowDevicePageFileSelector));
            OnPropertyChanged(nameof(ShouldShowDevicePageFileDropPrompt));
        }

        /// <summary>
        /// Clears the cancel-request state but not _cancelledTaskId, so late callbacks for an
        /// already cancelled task are still ignored.
        /// </summary>
        private void ResetCancellationRequest()
        {
            _cancelRequested = false;
            _cancelPendingTaskId = 0;
            _cancelledDeviceId = null;
        }

        /// <summary>
        /// Shows the failure on the page, the current record and the ball before clearing the
        /// fields that SetTransferVisualState reads. The record keeps its Failed state and the
        /// detailed text, while the page shows the generic failed title.
        /// </summary>
        private void MarkCurrentTransferFailed(string statusText)
        {
            TransferProgress = 0;
            TransferErrorText = statusText;
            IsTransferring = false;
            SetTransferVisualState(
                _sendingDeviceId,
                LanviRaTransferVisualState.Failed,
                statusText,
                LanviRaErrorDescription.SendFailedTitle,
                deviceBallStatusText: Strings.LanviRa_DeviceBallSendFailedStatus);
            _currentTaskId = 0;
            _sendingDeviceId = null;
            _currentTransferItem = null;
            _pendingFailedTaskKey = null;
            ResetCancellationRequest();
        }

        #endregion

        #region Menu Selection Integration

        /// <summary>
        /// 设置当前选中文件
        /// </summary>
        public void SetSelectedFile(string filePath)
        {
            SetSelectedFiles(new[] { filePath });
        }

        /// <summary>
        /// 设置待传输文件或文件夹。多项以数量和总大小展示。
        /// </summary>
        public void SetSelectedFiles(IEnumerable<string> filePaths)
        {
            // A new selection made this way always resets any transfer state.
            ReplaceSelectedFiles(filePaths, preserveTransferState: false);
        }

        /// <summary>
        /// 替换即将传输的文件，供任务面板拖入文件时使用。
        /// 当前任务状态保持不变，仅替换下一次发送的本地文件快照。
        /// </summary>
        public bool ReplaceSelectedFile(string filePath)
        {
            // A file dropped during a transfer replaces the selection but leaves the send in
            // progress unchanged.
            return ReplaceSelectedFiles(new[] { filePath }, preserveTransferState: IsTransferring);
        }

        /// <summary>
        /// 替换即将传输的文件列表，多文件 drop 时使用。
        /// </summary>
        public bool ReplaceSelectedFiles(IEnumerable<string> filePaths)
        {
            return ReplaceSelectedFiles(filePaths, preserveTransferState: IsTransferring);
        }

        /// <summary>
        /// Replaces the selection with the paths that exist. It shows placeholders at once, then
        /// counts files and bytes on a background task. The result is applied on the UI thread only
        /// if the selection has not changed, and a selection with no existing path returns false.
        /// </summary>
        private bool ReplaceSelectedFiles(IEnumerable<string> filePaths, bool preserveTransferState)
        {
            var selectedFiles = LanviRaFilePathSelector.FilterExisting(filePaths);
            if (selectedFiles.Length == 0)
            {
                _log.Warn("SetSelectedFiles: no valid file path");
                return false;
            }

            var firstFile = new FileInfo(selectedFiles[0]);
            var isFirstItemDirectory = Directory.Exists(selectedFiles[0]);
            _currentMenuSelection = null;
            _selectedFilePaths.Clear();
            _selectedFilePaths.AddRange(selectedFiles);
            OnPropertyChanged(nameof(SelectedFilePaths));
            _selectedFileCount = selectedFiles.Length;
            OnPropertyChanged(nameof(SelectedFileCount));
            // A single item shows its own name; several items show a placeholder until the count
            // is known.
            SelectedFileName = selectedFiles.Length == 1
                ? isFirstItemDirectory
                    ? new DirectoryInfo(selectedFiles[0]).Name
                    : firstFile.Name
                : Strings.LanviRa_SelectingFiles;
            SelectedFilePath = selectedFiles[0];
            SelectedFileSize = Strings.LanviRa_CalculatingSize;

            SelectedFileIcon = isFirstItemDirectory ? LoadLanviraIcon("drop_folder.svg") : GetFileIcon(firstFile.Extension);

            SelectedFileSource = LanviRaSelectedFileSource.FileSelector;
            HasSelectedFile = true;
            if (!preserveTransferState)
            {
                ResetTransferState();
            }

            // The version is incremented atomically; the UI callback compares it against
            // _selectionVersion before applying results.
            var selectionVersion = Interlocked.Increment(ref _selectionVersion);
            CancelFileStatistics();
            var statisticsCts = new CancellationTokenSource();
            _fileStatisticsCts = statisticsCts;
            var statisticsToken = statisticsCts.Token;
            _log.Info($"SetSelectedFiles: count={selectedFiles.Length}, first={AppLog.MaskPath(firstFile.Name)}, " +
                      $"version={selectionVersion}, starting async size calculation");

            _ = Task.Run(() =>
            {
                long totalBytes = 0;
                var totalFileCount = 0;
                try
                {
                    foreach (var selectedFile in selectedFiles)
                        AccumulateFileStatistics(selectedFile, statisticsToken, ref totalFileCount, ref totalBytes);
                }
                catch (OperationCanceledException)
                {
                    _log.Info($"SetSelectedFiles async cancelled: version={selectionVersion}");
                    return;
                }
                catch (Exception ex)
                {
                    _log.Warn($"Failed to calculate total file size: {AppLog.MaskMessage(ex.Message)}");
                }

                // Without an application there is no dispatcher, and the results are dropped.
                var dispatcher = System.Windows.Application.Current;
                if (dispatcher == null)
                    return;

                _ = dispatcher.Dispatcher.BeginInvoke(() =>
                {
                    // Results are dropped after disposal, after cancellation, or when a newer
                    // selection has taken over.
                    if (_disposed || statisticsToken.IsCancellationRequested || _selectionVersion != selectionVersion)
                    {
                        _log.Info($"SetSelectedFiles async skipped: current={_selectionVersion}, " +
                                  $"expected={selectionVersion}, cancelled={statisticsToken.IsCancellationRequested}");
                        return;
                    }

                    _selectedFileCount = totalFileCount;
                    OnPropertyChanged(nameof(SelectedFileCount));
                    // A single folder shows its name followed by the file-count text for the
                    // recursive total.
                    if (selectedFiles.Length == 1 && isFirstItemDirectory)
                    {
                        var folderName = new DirectoryInfo(selectedFiles[0]).Name;
                        SelectedFileName = $"{folderName}（{string.Format(Strings.LanviRa_FileCount, totalFileCount)}）";
                    }
                    else if (selectedFiles.Length == 1)
                    {
                        SelectedFileName = firstFile.Name;
                    }
                    else
                    {
                        SelectedFileName = string.Format(Strings.LanviRa_FileCount, totalFileCount);
                    }
                    var totalSizeText = FormatFileSize(totalBytes);
                    SelectedFileSize = totalSizeText;
                    // Example: a send started before this selection's statistics finished gets the
                    // real count and size. A file dropped during the send has a newer version and
                    // leaves the send's record alone.
                    if (_currentTransferItem != null &&
                        _currentTransferSelectionVersion == selectionVersion)
                    {
                        _currentSendFileCount = Math.Max(1, totalFileCount);
                        _currentTransferItem.UpdateFileCount(totalFileCount);
                        _currentTransferItem.UpdateFileSize(totalSizeText);
                    }
                    _log.Info($"SetSelectedFiles async completed: fileCount={totalFileCount}, " +
                              $"totalBytes={totalBytes}, version={selectionVersion}");
                });
            }, statisticsToken).ContinueWith(_ =>
            {
                // The field is cleared only if no newer job has replaced it; the source is
                // disposed either way.
                if (_fileStatisticsCts == statisticsCts)
                    _fileStatisticsCts = null;
                statisticsCts.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            return true;
        }

        /// <summary>
        /// Walks folders with an explicit stack, so deep trees cannot overflow the call stack. Each
        /// file adds 1 to the count before its length is read, so a file whose metadata cannot be
        /// read is counted with 0 bytes. A path that is neither file nor folder adds nothing.
        /// </summary>
        private static void AccumulateFileStatistics(
            string path,
            CancellationToken cancellationToken,
            ref int totalFileCount,
            ref long totalBytes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(path))
            {
                try
                {
                    totalFileCount++;
                    totalBytes += new FileInfo(path).Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.Warn(
                        $"Failed to read file metadata: path={AppLog.MaskPath(path)}, " +
                        $"error={AppLog.MaskMessage(ex.Message)}");
                }
                return;
            }

            if (!Directory.Exists(path))
            {
                return;
            }

            var pendingDirectories = new Stack<string>();
            pendingDirectories.Push(path);
            while (pendingDirectories.Count > 0)
            {
                // Cancellation is checked for every folder and every file, so a new selection
                // stops a large walk quickly.
                cancellationToken.ThrowIfCancellationRequested();
                var currentDirectory = pendingDirectories.Pop();
                try
                {
                    foreach (var filePath in Directory.EnumerateFiles(currentDirectory))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            totalFileCount++;
                            totalBytes += new FileInfo(filePath).Length;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            _log.Warn(
                                $"Failed to read file metadata: path={AppLog.MaskPath(filePath)}, " +
                                $"error={AppLog.MaskMessage(ex.Message)}");
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.Warn(
                        $"Failed to enumerate files: path={AppLog.MaskPath(currentDirectory)}, " +
                        $"error={AppLog.MaskMessage(ex.Message)}");
                }

                try
                {
                    foreach (var directory in Directory.EnumerateDirectories(currentDirectory))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        pendingDirectories.Push(directory);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.Warn(
                        $"Failed to enumerate directories: path={AppLog.MaskPath(currentDirectory)}, " +
                        $"error={AppLog.MaskMessage(ex.Message)}");
                }
            }
        }

        /// <summary>
        /// Cancels and disposes the running statistics job, if any, and forgets it.
        /// </summary>
        private void CancelFileStatistics()
        {
            _fileStatisticsCts?.Cancel();
            _fileStatisticsCts?.Dispose();
            _fileStatisticsCts = null;
        }

        /// <summary>
        /// 设置右键菜单选择的文件/文件夹
        /// </summary>
        public bool ReplaceMenuSelection(LanviRaMenuSelection selection)
        {
            // Takes the context-menu selection. It bumps the version so in-flight statistics are
            // dropped, shows the given total size or the helper's size text, and always resets the
            // transfer state. A blank file name returns false.
            ArgumentNullException.ThrowIfNull(selection);
            if (string.IsNullOrWhiteSpace(selection.FileName))
            {
                _log.Warn("SetMenuSelection ignored: file name is empty");
                return false;
            }

            Interlocked.Increment(ref _selectionVersion);
            CancelFileStatistics();
            var fileCount = LanviRaTransferMetadata.NormalizeFileCount(selection.FileCount);
            _currentMenuSelection = selection;

            SelectedFileName = LanviRaTransferMetadata.GetMenuSelectionNameText(selection);
            SelectedFilePath = null;
            _selectedFilePaths.Clear();
            OnPropertyChanged(nameof(SelectedFilePaths));
            SelectedFileSize = selection.FilesTotalSize is { } totalSize
                ? FormatFileSize(totalSize)
                : LanviRaTransferMetadata.GetMenuSelectionSizeText(selection);

            SelectedFileIcon = selection.IsFolder
                ? LoadLanviraIcon("drop_folder.svg")
                : GetFileIcon(Path.GetExtension(selection.FileName));

            SelectedFileSource = LanviRaSelectedFileSource.ExplorerContextMenu;
            _selectedFileCount = fileCount;
            OnPropertyChanged(nameof(SelectedFileCount));
            HasSelectedFile = true;

            // 重置传输状态，允许开始新传输
            ResetTransferState();

            _log.Info($"SetMenuSelection: file={AppLog.MaskPath(selection.FileName)}, " +
                      $"fileCount={selection.FileCount}, folder={selection.IsFolder}");
            return true;
        }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        internal static string FormatFileSize(long bytes)
        {
            // Divides by 1024 up to TB and prints at most one decimal. Example: 500 gives 500B,
            // 1536 gives 1.5KB, 1048576 gives 1MB. A negative value stays in bytes.
            string[] sizes = ["B", "KB", "MB", "GB", "TB"];
            double scaledSize = bytes;
            int sizeIndex = 0;
            while (scaledSize >= 1024 && sizeIndex < sizes.Length - 1)
            {
                sizeIndex++;
                scaledSize /= 1024.0;
            }
            return $"{scaledSize:0.#}{sizes[sizeIndex]}";
        }

        private static ImageSource? GetFileIcon(string extension)
        {
            // The icon file is chosen from the extension by LanviRaFileIconResolver.
            return LoadLanviraIcon(LanviRaFileIconResolver.GetIconFileNameFromExtension(extension));
        }

        private static ImageSource? GetReceiveIcon(LanviRaTransferSession session)
        {
            // A negative count is treated as 0. The resolver decides whether the device icon set
            // or the general icon set is used.
            var fileCount = Math.Max(0, session.FileCount);
            var iconFileName = LanviRaReceiveIconResolver.GetIconFileName(
                session.DeviceType, session.FoundByLyra, fileCount, session.FileName);
            if (!LanviRaReceiveIconResolver.ShouldUseDeviceIcon(session.FoundByLyra, fileCount))
                return LoadLanviraIcon(iconFileName);
            return LoadLanviraDeviceIcon(iconFileName);
        }

        /// <summary>
        /// 加载 LanviRa SVG 图标，找不到时返回 null
        /// </summary>
        private static ImageSource? LoadLanviraIcon(string iconFileName)
        {
            var iconPath = SvgIconConverter.GetLanviraIconPath(iconFileName);
            return iconPath != null ? SvgIconConverter.LoadFromPath(iconPath) : null;
        }

        private static ImageSource? LoadLanviraDeviceIcon(string iconFileName)
        {
            var iconPath = SvgIconConverter.GetLanviraDeviceIconPath(iconFileName);
            return iconPath != null ? SvgIconConverter.LoadFromPath(iconPath) : null;
        }

        /// <summary>
        /// Returns the single parent folder shared by all paths, compared case-insensitively, or an
        /// empty string when they differ or the list is empty. A path with no parent, such as a
        /// drive root, counts as an empty parent.
        /// </summary>
        private static string GetCommonParentDirectory(IReadOnlyList<string> files)
        {
            if (files.Count == 0)
            {
                return string.Empty;
            }

            var parents = files.Select(path => Path.GetDirectoryName(path) ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return parents.Length == 1 ? parents[0] : string.Empty;
        }

        private static string FormatFileCountStatus(string template, int fileCount)
        {
            // A count below 1 is shown as 1.
            return string.Format(template, Math.Max(1, fileCount));
        }

        public bool TryGetDeviceTarget(string? deviceId, out string resolvedDeviceId, out string deviceName, out string iconKey)
        {
            // Parses the RPC device id into the host's numeric id and looks it up among known
            // devices. On failure every out value is an empty string.
            if (!LanviRaProtocol.TryParseRpcDeviceId(deviceId, out var hostDeviceId) ||
                !_devicesByHostId.TryGetValue(hostDeviceId, out var matchedDevice))
            {
                resolvedDeviceId = string.Empty;
                deviceName = string.Empty;
                iconKey = string.Empty;
                return false;
            }

            resolvedDeviceId = matchedDevice.DeviceId;
            deviceName = matchedDevice.Name;
            iconKey = matchedDevice.IconKey;
            return true;
        }
        #endregion



    }
}
