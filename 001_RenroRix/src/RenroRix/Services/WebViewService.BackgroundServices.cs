/*
 * Wires this service's dependencies and runs its background work. The constructor builds a default
 * store or handler for each dependency the caller does not pass and loads the saved startup values
 * for the home pages. StartBackgroundServices starts the business callback, watches its
 * registration task for failures, and starts SmartShare power-save reconciliation at most once.
 * That reconciliation gathers three inputs (the user's power-save preference, whether AC power is
 * connected, and the performance mode) from event handlers and one initial query, and resolves
 * them into one desired state for the reconciler. The two voiceprint handlers answer JS messages
 * with a JsResponse and post a failure response if anything throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Thrift;
using Thrift.Transport;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Interop;
using RenroRix.MeetingAssistant;
using RenroRix.Notifications;
using RenroRix.Services.SmartShare;
using RenroRix.Settings;
using RenroRix.Tray;
using RenroRix.WebView;

namespace RenroRix.Services
{
    /// <summary>
    /// WebView 服务实现
    /// </summary>
    internal partial class WebViewService : IWebViewService
    {
        private readonly JsCallbackManager _jsCallbackManager = new();
        private readonly ClientWindowCloseHandshake _clientWindowCloseHandshake = new();
        private readonly IPrivacySettingsStore _privacySettingsStore;
        private readonly IPrivacyWithdrawalCleanup _privacyWithdrawalCleanup;
        private readonly ICleanHomePageValueStore _cleanHomePageValueStore;
        private readonly ITraySettingsStore _traySettingsStore;
        private readonly OsdSwitchRequestHandler _osdSwitchRequestHandler;
        private readonly OsdSwitchRequestHandler _osdCapsLockRequestHandler;
        private readonly OsdSwitchRequestHandler _osdNumLockRequestHandler;
        private readonly CleanHomePageValue _cleanHomePageStartupValue;
        private readonly IMiServicePrivacyService _miServicePrivacyService;
        private readonly Action? _privacyRefused;
        private readonly PrivacyAuthorizationGate _privacyAuthorizationGate = new();
        private readonly object _pendingPrivacyRequestsSync = new();
        private readonly List<JsMessage> _pendingPrivacyRequests = [];
        private readonly object _privacyUpdateTasksSync = new();
        private readonly HashSet<Task> _privacyUpdateTasks = [];
        private int _activePrivacyWithdrawalCount;
        private readonly ExitConfirmationSettings _exitConfirmationSettings = ExitConfirmationSettings.Instance;
        private readonly object _intentSync = new();
        private bool _privacyWindowOpenedForCurrentNavigation;
        private readonly CleanHomePageStartupValuePublisher _cleanHomePageStartupValuePublisher = new();
        private readonly object _businessCallbackServerSync = new();
        private readonly object _businessCallbackRegistrationSync = new();
        private readonly CancellationTokenSource _backgroundServicesCts = new();
        private readonly object _miServicePrivacyRequestsSync = new();
        private readonly ApplicationSideActionService _applicationSideActionService = new();
        private readonly AutoRunDiskSpaceReminderCoordinator _autoRunDiskSpaceReminderCoordinator;
        private readonly RenroRix.Services.SmartShare.SmartSharePowerSaveModeReconciler _smartSharePowerSaveModeReconciler;
        /// <summary>
        /// Start guard for StartSmartSharePowerSaveModeReconciliation, read and set with
        /// Interlocked.Exchange. 0 means not started and 1 means started, so the event
        /// subscriptions are added only once even if the method runs again.
        /// </summary>
        private int _smartSharePowerSaveModeReconciliationStarted;

        private const string AppUpdateNotificationRegistryPath = @"SOFTWARE\MI\MivoLia";
        private const string AppUpdateDoNotRemindValueName = "AppUpdateDoNotRemind";
        private const string AppUpdateSkippedVersionValueName = "AppUpdateSkippedVersion";

        private int _startupCheckUpdateRequested;
        private int _startupCheckUpdatePending;
        private int _startupCheckUpdateWaiting;
        private readonly SemaphoreSlim _startupCheckUpdateGate = new(1, 1);
        private bool _startupCheckUpdateAwaitedMiServicePrivacy;
        private bool _startupCheckUpdatePrivacyDelayCompleted;
        private int _appUpdateDownloadInProgress;
        private NotificationItem? _appUpdateNotification;
        private int _performanceModeObservedForSmartShare;
        /// <summary>
        /// Holds the exact delegate added to the static SystemEvents.PowerModeChanged event.
        /// Removing a handler from an event needs this same delegate reference, so it is kept in a
        /// field rather than created inline.
        /// </summary>
        private PowerModeChangedEventHandler? _smartSharePowerModeChangedHandler;
        /// <summary>
        /// Counter that OnAcPowerChangedForSmartShare increments on every AC change. The initial AC
        /// query reads it before and after its await, so the resolver can tell whether a live event
        /// arrived in between. For example, the query starts at 3 and an event arrives during it,
        /// so the value after is 4.
        /// </summary>
        private long _smartShareAcPowerStateVersion;
        /// <summary>
        /// The preference, AC state and performance mode fields below stay null until a value is
        /// known. ResolveEffectiveState receives them as they are, nulls included.
        /// </summary>
        private bool? _smartSharePowerSavePreference;
        private bool? _smartShareAcPowerConnected;
        /// <summary>
        /// 0/1 flag set through Interlocked.Exchange in InitializeSmartSharePowerSaveModeAsync. The
        /// finally block there clears it, so only one initial reconciliation runs at a time.
        /// </summary>
        private int _smartSharePowerSaveInitializationRunning;
        private PerformanceModeValue? _smartSharePerformanceMode;
        private readonly AccHomePageStartupValuePublisher _accHomePageStartupValuePublisher = new();
        private readonly DriverHomePageStartupValuePublisher _driverHomePageStartupValuePublisher = new();
        private readonly DriverHomePageScanAccumulator _driverHomePageScanAccumulator = new();
        private readonly Dictionary<long, CancellationTokenSource> _miServicePrivacyRequests = new();
        private UiBusinessCallbackServer? _callbackServer;
        private CancellationTokenSource? _callbackRegistrationCts;
        private Task? _businessCallbackRegistrationTask;
        private int _callbackRegistrationInFlight;
        private int _iotRegisterEventCallbackRegistrationInFlight;
        private int _remoteControlRegisterEventCallbackRegistrationInFlight;
        private volatile bool _callbackRegistered;
        private volatile bool _iotRegisterEventCallbackRegistered;
        private volatile bool _remoteControlRegisterEventCallbackRegistered;
        private volatile bool _businessCallbackStopping;
        private int _rubbishScanRunning;
        private TaskCompletionSource<bool>? _rubbishScanFinishedSignal;
        private readonly object _systemAccelerateIconSync = new();
        private readonly Dictionary<string, string> _systemAccelerateIconPaths = new(StringComparer.Ordinal);
        private readonly object _rubbishCleanupIconSync = new();
        private readonly HashSet<string> _rubbishCleanupIconNames = new(StringComparer.Ordinal);
        private readonly object _functionKeyIconSync = new();
        private readonly Dictionary<string, string> _functionKeyIconPaths = new(StringComparer.OrdinalIgnoreCase);
        private readonly IReadOnlyList<string> _rubbishCleanupIconDirectories = RubbishCleanupIconResponse.GetAllowedIconDirectories(AppContext.BaseDirectory);
        private readonly IAccHomePageValueStore _accHomePageValueStore;
        private readonly AccHomePageResponseObserver _accHomePageResponseObserver;
        private readonly AccHomePageValue _accHomePageStartupValue;
        private readonly IDriverHomePageValueStore _driverHomePageValueStore;
        private readonly DriverHomePageRepairAccumulator _driverHomePageRepairAccumulator;
        private readonly DriverHomePageValue _driverHomePageStartupValue;
        private const string IotMethodPrefix = "iot.";
        private const string RemoteControlMethodPrefix = "lyra.remotecontrol.";
        private const string SystemAccelerateIconUriPrefix = "mi://service_center/system_accelerate/icons/";
        private const string RubbishCleanupIconUriPrefix = "mi://service_center/rubbish_cleanup/icons/";
        private const string FunctionKeyIconUriPrefix = "mi://service_center/function_key/icons/";
        private CoreWebView2? _coreWebView2;
        private CoreWebView2Environment? _coreWebView2Environment;
        private string? _serviceToken;
        private string? _cUserId;
        private WebIntent? _pendingIntent;
        private readonly PowerRemoveNotificationPolicy _powerRemoveNotificationPolicy = new();
        private readonly LowBatteryNotificationPolicy _lowBatteryNotificationPolicy = new();
        private const long DefaultQueryId = -1;
        private const int MaxPendingPrivacyRequests = 256;
        private const int MaxPendingMiServicePrivacyRequests = 256;
        private const string SmartShareMethodPrefix = "smartshare.";
        private const string SmartShareHostStateChangedMethod = "smartshare.lifecycle.event.hostStateChanged";
        private const string SmartShareOpenDisplaySettingsMethod = "smartshare.system.openDisplaySettings";
        private const int IotWifiDisconnectPopupThreshold = 3;
        private readonly object _iotWifiDisconnectSync = new();
        private int _iotWifiDisconnectCount;

        /// <summary>
        /// The most recently constructed instance. The static GetLastHdrResponse reads through it
        /// and returns null before any instance exists.
        /// </summary>
        private static WebViewService? _instance;
        public bool IsPrivacyAccepted => _privacySettingsStore.IsBusinessAllowed();

        internal static string? GetLastHdrResponse() => _instance?._lastHdrEnabledStatusResponse;
        internal static event Action<bool>? HdrEnabledStatusChanged;
        private readonly object _hdrEnabledStatusSync = new();
        private string? _lastHdrEnabledStatusResponse;

        public WebViewService(IPrivacySettingsStore? privacySettingsStore = null, Action? privacyRefused = null, IMiServicePrivacyService? miServicePrivacyService = null, ICleanHomePageValueStore? cleanHomePageValueStore = null, IAccHomePageValueStore? accHomePageValueStore = null, IOsdSwitchStore? osdSwitchStore = null, ITraySettingsStore? traySettingsStore = null, IPrivacyWithdrawalCleanup? privacyWithdrawalCleanup = null)
        {
            // Each new instance replaces the static reference, so static readers always see the
            // latest one.
            _instance = this;
            // When no store is injected, the default privacy store authorizes through an RPC
            // delegate. The delegate creates a new UiBusinessRpcClient for each call and disposes
            // it when the call finishes, because of the using declaration.
            _privacySettingsStore = privacySettingsStore ?? new PrivacySettingsStore(
                new PrivacyRpcAuthorization(async (method, request, cancellationToken) =>
                {
                    using var client = new UiBusinessRpcClient("mi_pc_business_thrift");
                    return await client.InvokeJsonAsync(method, request, cancellationToken).ConfigureAwait(false);
                }),
                logWarning: message => AppLog.Warn("[PrivacySettingsStore] " + AppLog.MaskMessage(message)));
            _privacyWithdrawalCleanup = privacyWithdrawalCleanup ?? new PrivacyWithdrawalCleanup();
            _cleanHomePageValueStore = cleanHomePageValueStore ?? new CleanHomePageValueStore(
                logWarning: message => AppLog.Warn("[CleanHomePageValueStore] " + AppLog.MaskMessage(message)));
            _traySettingsStore = traySettingsStore ?? new TraySettingsStore();
            // The three OSD handlers share one type and differ only in the store behind them. Only
            // the general switch store can be injected; the caps-lock and num-lock stores are
            // always created here.
            _osdSwitchRequestHandler = new OsdSwitchRequestHandler(osdSwitchStore ?? new OsdSwitchStore());
            _osdCapsLockRequestHandler = new OsdSwitchRequestHandler(new OsdCapsLockStore());
            _osdNumLockRequestHandler = new OsdSwitchRequestHandler(new OsdNumLockStore());
            // Each startup value is loaded once, at construction, and kept in a readonly field.
            // Later changes to a store do not change these snapshots.
            _cleanHomePageStartupValue = _cleanHomePageValueStore.Load();
            // The seven nulls leave the optional constructor arguments of MiServicePrivacyService
            // unset. Logging and the path and message masking delegates are passed explicitly.
            _miServicePrivacyService = miServicePrivacyService ?? new MiServicePrivacyService(
                null, null, null, null, null, null, null, AppLog.Logger, AppLog.MaskPath, AppLog.MaskMessage);
            _accHomePageValueStore = accHomePageValueStore ?? new AccHomePageValueStore(
                logWarning: message => AppLog.Warn("[AccHomePageValueStore] " + AppLog.MaskMessage(message)));
            _accHomePageResponseObserver = new AccHomePageResponseObserver(_accHomePageValueStore);
            _accHomePageStartupValue = _accHomePageValueStore.Load();
            _driverHomePageValueStore = new DriverHomePageValueStore(
                logWarning: message => AppLog.Warn("[DriverHomePageValueStore] " + AppLog.MaskMessage(message)));
            _driverHomePageRepairAccumulator = new DriverHomePageRepairAccumulator(_driverHomePageValueStore);
            _driverHomePageStartupValue = _driverHomePageValueStore.Load();
            // The disk-space reminder coordinator receives two delegates: one that waits for
            // business callback registration, and one that requests the disk-space reminder check.
            _autoRunDiskSpaceReminderCoordinator = new AutoRunDiskSpaceReminderCoordinator(
                WaitForBusinessCallbackRegistrationAsync,
                RequestDiskSpaceReminderCheckAsync);
            // The reconciler starts from SmartShare's connection state at construction time. It
            // applies desired states through SyncSmartSharePowerSaveModeAsync, with the timeout
            // and the retry delay bounds given below.
            _smartSharePowerSaveModeReconciler = new RenroRix.Services.SmartShare.SmartSharePowerSaveModeReconciler(
                initiallyConnected: RenroRix.Services.SmartShare.SmartShareService.Instance.IsConnected,
                syncAsync: SyncSmartSharePowerSaveModeAsync,
                logFailure: (message, exception) =>
                {
                    // Failures reported without an exception are logged as the bare message.
                    // Failures with one append the masked exception message and attach the
                    // exception to the log entry.
                    if (exception is null)
                    {
                        _log.Warn(message);
                    }
                    else
                    {
                        _log.Warn(message + ": " + AppLog.MaskMessage(exception.Message), exception);
                    }
                },
                timeout: SmartSharePowerSaveModeSyncTimeout,
                initialRetryDelay: SmartSharePowerSaveModeInitialRetryDelay,
                maxRetryDelay: SmartSharePowerSaveModeMaxRetryDelay);
            _privacyRefused = privacyRefused;
        }

        public event Action? ClientWindowCloseApproved;
        public event Action? ClientWindowCloseRejected;

        public event Action? PrivacyAccepted;
        public bool IsWebDebugMode { get; private set; }
        /// <summary>
        /// Forwards the origin, possibly null, to the privacy authorization gate. This method does
        /// not check it.
        /// </summary>
        public void SetTrustedWebOrigin(string? origin)
        {
            _privacyAuthorizationGate.SetTrustedOrigin(origin);
        }

        /// <summary>
        /// Runs in this order: start the callback server, watch the registration task, then set up
        /// power-save reconciliation. Reconciliation's own initialization also waits for callback
        /// registration before it queries anything.
        /// </summary>
        public void StartBackgroundServices()
        {
            _log.Info("Starting background business callback services");
            StartBusinessCallback();
            // The registration task is not awaited here. ObserveBackgroundTask logs it if it
            // faults, so a failure is not left unobserved.
            ObserveBackgroundTask(WaitForBusinessCallbackRegistrationAsync(_backgroundServicesCts.Token), "business callback registration");
            StartSmartSharePowerSaveModeReconciliation();
        }

        /// <summary>
        /// Attaches a continuation that ignores cancellation and logs the base exception of a
        /// faulted task with the operation name. CancellationToken.None makes the continuation run
        /// whatever happens. ExecuteSynchronously on the default scheduler keeps it off the UI
        /// thread unless the task completes there.
        /// </summary>
        private void ObserveBackgroundTask(Task task, string operation)
        {
            task.ContinueWith(completedTask =>
            {
                if (completedTask.IsCanceled)
                {
                    return;
                }

                if (completedTask.IsFaulted && completedTask.Exception is not null)
                {
                    _log.Warn(completedTask.Exception.GetBaseException(), "Background operation failed: " + operation);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private void StartSmartSharePowerSaveModeReconciliation()
        {
            if (Interlocked.Exchange(ref _smartSharePowerSaveModeReconciliationStarted, 1) != 0)
            {
                return;
            }

            RenroRix.ControlCenter.Services.PerformanceModeService.Instance.ModeChanged += OnPerformanceModeChangedForSmartShare;
            RenroRix.ControlCenter.Services.PerformanceModeService.Instance.AcPowerChanged += OnAcPowerChangedForSmartShare;
            // The system power handler is stored before it is subscribed, so the field holds
            // exactly the delegate that was added.
            _smartSharePowerModeChangedHandler = OnSystemPowerModeChangedForSmartShare;
            SystemEvents.PowerModeChanged += _smartSharePowerModeChangedHandler;
            // Seeds AC state from the current system power status before the SmartShare events are
            // attached. This goes through OnAcPowerChangedForSmartShare, so it bumps the version
            // counter and schedules an update.
            UpdateSmartShareAcPowerStateFromSystem();
            RenroRix.Services.SmartShare.SmartShareService.Instance.InterconnectPowerSavingChanged += OnSmartSharePowerSavePreferenceChanged;
            RenroRix.Services.SmartShare.SmartShareService.Instance.ConnectionStateChanged += OnSmartShareConnectionStateChangedForPowerSaveMode;
            // Tells the reconciler the connection state at subscription time, in case it changed
            // between construction and now.
            _smartSharePowerSaveModeReconciler.NotifyConnectionStateChanged(
                RenroRix.Services.SmartShare.SmartShareService.Instance.IsConnected);
            // Fire-and-forget. The method catches its own exceptions and logs them, except
            // cancellation requested through the background token.
            _ = InitializeSmartSharePowerSaveModeAsync(_backgroundServicesCts.Token);
        }

        private async Task InitializeSmartSharePowerSaveModeAsync(CancellationToken cancellationToken)
        {
            // If SmartShare is not connected, the check short-circuits and the running flag is
            // never touched. If it is connected but the flag is already 1, the method returns
            // quietly. Only the not-connected case is logged.
            if (!RenroRix.Services.SmartShare.SmartShareService.Instance.IsConnected ||
                Interlocked.Exchange(ref _smartSharePowerSaveInitializationRunning, 1) != 0)
            {
                if (!RenroRix.Services.SmartShare.SmartShareService.Instance.IsConnected)
                {
                    _log.Info("SmartShareHost is not connected; waiting for connection event");
                }
                return;
            }

            try
            {
                // Waits for business callback registration before querying the preference,
                // performance mode and AC state.
                await WaitForBusinessCallbackRegistrationAsync(cancellationToken).ConfigureAwait(false);
                _smartSharePowerSavePreference = await GetSmartSharePowerSavePreferenceAsync(cancellationToken).ConfigureAwait(false);
                PerformanceModeValue? performanceMode = await RenroRix.ControlCenter.Services.PerformanceModeService.Instance
                    .GetCurrentModeAsync(cancellationToken)
                    .ConfigureAwait(false);
                _smartSharePerformanceMode = performanceMode;
                // Snapshot of the AC version taken before the query. The resolver compares it with
                // the value read after the await to decide whether the queried state is still
                // current or an event has already superseded it.
                long acPowerQueryStartVersion = Interlocked.Read(ref _smartShareAcPowerStateVersion);
                bool? acPowerConnected = await RenroRix.ControlCenter.Services.PerformanceModeService.Instance
                    .GetAcPowerConnectedAsync(cancellationToken)
                    .ConfigureAwait(false);
                // The queried AC state is applied only when the query returned a value and the
                // resolver accepts the version pair. Otherwise the value set by the live event is
                // kept.
                if (acPowerConnected.HasValue &&
                    InterconnectPowerSavingStateResolver.ShouldApplyInitialAcPowerState(
                        acPowerQueryStartVersion,
                        Interlocked.Read(ref _smartShareAcPowerStateVersion)))
                {
                    _smartShareAcPowerConnected = acPowerConnected.Value;
                }
                // Not awaited. Pushing the resolved state to the reconciler happens on its own
                // task.
                _ = UpdateSmartSharePowerSaveEffectiveStateAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "Initial SmartShare power-save mode reconciliation failed");
            }
            finally
            {
                // Cleared in finally, so that an exception or cancellation still lets a later call
                // run the initialization again.
                Volatile.Write(ref _smartSharePowerSaveInitializationRunning, 0);
            }
        }

        /// <summary>
        /// Each of these handlers records its input in the matching field and schedules a fresh
        /// resolution with the background token. The latest event wins, because nothing is locked.
        /// </summary>
        private void OnPerformanceModeChangedForSmartShare(PerformanceModeValue mode)
        {
            _smartSharePerformanceMode = mode;
            Interlocked.Exchange(ref _performanceModeObservedForSmartShare, 1);
            _ = UpdateSmartSharePowerSaveEffectiveStateAsync(_backgroundServicesCts.Token);
        }

        private void OnSmartSharePowerSavePreferenceChanged(bool enabled)
        {
            _smartSharePowerSavePreference = enabled;
            _ = UpdateSmartSharePowerSaveEffectiveStateAsync(_backgroundServicesCts.Token);
        }

        private void OnAcPowerChangedForSmartShare(bool isAcPowerConnected)
        {
            // The version is incremented before the value is written, so an initial query that
            // overlaps this event sees a changed version.
            Interlocked.Increment(ref _smartShareAcPowerStateVersion);
            _smartShareAcPowerConnected = isAcPowerConnected;
            _ = UpdateSmartSharePowerSaveEffectiveStateAsync(_backgroundServicesCts.Token);
        }

        private void OnSystemPowerModeChangedForSmartShare(object? sender, PowerModeChangedEventArgs args)
        {
            // Only StatusChange and Resume re-read the power line. Suspend is ignored.
            if (args.Mode is PowerModes.StatusChange or PowerModes.Resume)
            {
                UpdateSmartShareAcPowerStateFromSystem();
            }
        }

        private void UpdateSmartShareAcPowerStateFromSystem()
        {
            // Reads the power line status through Windows Forms. When the resolver returns null
            // for a status, nothing is logged or updated, and the last known AC state stays in
            // place.
            bool? acPowerConnected = InterconnectPowerSavingStateResolver.ResolveAcPowerConnected(
                System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus);
            if (!acPowerConnected.HasValue)
            {
                return;
            }

            _log.Info($"System power status updated for SmartShare: ac={acPowerConnected.Value}");
            OnAcPowerChangedForSmartShare(acPowerConnected.Value);
        }

        /// <summary>
        /// Combines the three possibly null inputs into one target state. When the resolver yields
        /// null, no desired state is sent, and the reconciler keeps whatever it had.
        /// </summary>
        private async Task UpdateSmartSharePowerSaveEffectiveStateAsync(CancellationToken cancellationToken)
        {
            bool? targetPowerSaveMode = InterconnectPowerSavingStateResolver.ResolveEffectiveState(
                _smartSharePowerSavePreference,
                _smartShareAcPowerConnected,
                _smartSharePerformanceMode);

            if (targetPowerSaveMode.HasValue)
            {
                await _smartSharePowerSaveModeReconciler.UpdateDesiredState(targetPowerSaveMode.Value).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Queries voiceprint info and replies with Status 0 and Code 0. Any exception produces
        /// Status -1, Code -1 and a fixed failure message instead.
        /// </summary>
        private async Task HandleVoiceprintRecordInfoAsync(JsMessage msg)
        {
            try
            {
                VoiceprintInfoJsResult result = await VoiceprintRecordingService.Instance.GetVoiceprintInfoAsync().ConfigureAwait(false);
                // The context is serialized to a string and parsed back into a JsonNode, so
                // Response carries the JSON tree built with _jsonOptions rather than the typed
                // object.
                string rawJson = JsonSerializer.Serialize(new JsResponseContext
                {
                    Code = 0,
                    Data = JsonSerializer.SerializeToNode(result, _jsonOptions) as JsonObject,
                    Message = string.Empty
                }, _jsonOptions);

                PostJsResponse(new JsResponse
                {
                    Id = msg.Id,
                    Status = 0,
                    Response = JsonNode.Parse(rawJson)
                });
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "Voiceprint record info query failed");
                PostJsResponse(new JsResponse
                {
                    Id = msg.Id,
                    Status = -1,
                    Response = new JsResponseContext
                    {
                        Code = -1,
                        Message = "声纹信息查询失败"
                    }
                });
            }
        }

        private async Task HandleVoiceprintRecordStartAsync(JsMessage msg)
        {
            try
            {
                // Params are deserialized only when they are a JsonElement. Otherwise the request
                // is null, and the recording type falls back to 0.
                VoiceprintRecordingRequest? request = msg.Request?.Params is JsonElement element
                    ? JsonSerializer.Deserialize<VoiceprintRecordingRequest>(element, _jsonOptions)
                    : null;
                // ConfigureAwait(true) resumes on the captured context, unlike the info handler
                // above. PostJsResponse then runs on that context.
                VoiceprintOperationJsResult result = await VoiceprintRecordingService.Instance
                    .StartRecordingAsync(request?.Type ?? 0)
                    .ConfigureAwait(true);

                // Maps the service result code: 0 gives Status 0 and Code 0. Any other value, for
                // example 5, gives Status -1 and Code 1, with the service's message and result
                // data passed through unchanged.
                PostJsResponse(new JsResponse
                {
                    Id = msg.Id,
                    Status = result.Code == 0 ? 0 : -1,
                    Response = new JsResponseContext
                    {
                        Code = result.Code == 0 ? 0 : 1,
                        Data = JsonSerializer.SerializeToNode(result, _jsonOptions) as JsonObject,
                        Message = result.Message
                    }
                });
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "Voiceprint record start failed");
                // On an exception, the response carries Code -1 and an empty JSON object as Data
                // rather than null.
                PostJsResponse(new JsResponse
                {
                    Id = msg.Id,
                    Status = -1,
                    Response = new JsResponseContext
                    {
                        Code = -1,
                        Data = new JsonObject(),
                        Message = "声纹录制启动失败"
                    }
                });
            }
        }
    }
}
