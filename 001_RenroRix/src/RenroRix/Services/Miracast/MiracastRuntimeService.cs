/*
 * Coordinates Miracast start, mode-switch, stop and cancel requests against a SmartShare host,
 * whether they come from direct async calls or from raw WebView RPCs. Each tracked request first
 * asks the operation coordinator to open a pending operation, which carries a generation number.
 * The service then publishes a Connecting or Disconnecting state, arms a per-generation timeout
 * and calls the host. The pending operation is later closed by a host callback, by an RPC
 * rejection or exception, or by the timeout. Every published change is posted to the dispatcher,
 * where it is applied to the device list before StateChanged is raised. Initialize must run before
 * host callbacks reach the service; Shutdown detaches them, stops all timers and resets the
 * coordinator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RenroRix.Services.SmartShare;
using AppLog = RenroRix.AppLog;
using AppLogger = RenroRix.AppLogger;

namespace RenroRix.Services.Miracast;

/// <summary>
/// Miracast runtime service that coordinates state, serializes operations, and
/// publishes UI updates on the dispatcher.
/// </summary>
public sealed class MiracastRuntimeService
{
    /// <summary>
    /// Raw RPC method names. IsOperationMethod accepts exactly these four, and
    /// InvokeOperationResultRawAsync routes on an exact, case-sensitive string match against them.
    /// </summary>
    private const string StartMethod = "smartshare.miracast.start";
    private const string SwitchModeMethod = "smartshare.miracast.switchMode";
    private const string StopMethod = "smartshare.miracast.stop";
    private const string CancelMethod = "smartshare.miracast.cancel";

    /// <summary>
    /// Lazy builds the shared instance on first access to Instance with the production
    /// dependencies; its default thread-safe mode runs the factory once even under concurrent first
    /// access. The internal constructor lets other code supply different dependencies.
    /// </summary>
    private static readonly Lazy<MiracastRuntimeService> _instance =
        new(() => new MiracastRuntimeService(MiracastRuntimeProductionDependencies.Create()));

    private static readonly AppLogger Log = AppLog.For<MiracastRuntimeService>();

    private readonly MiracastRuntimeDependencies _dependencies;
    /// <summary>
    /// Holds the pending operation and the app-tracked active device. Every admission and
    /// completion of a start, switch or stop goes through it.
    /// </summary>
    private readonly MiracastOperationCoordinator _coordinator = new();
    /// <summary>
    /// Guards _operationTimeouts. Entries are added by callers and removed by host callbacks and by
    /// timer continuations, and those continuations resume without a captured context.
    /// </summary>
    private readonly object _timeoutSync = new();
    /// <summary>
    /// Maps the generation of each pending operation to the token source of its timeout monitor.
    /// Removing an entry is what decides which path cancels and disposes that source.
    /// </summary>
    private readonly Dictionary<long, CancellationTokenSource> _operationTimeouts = [];
    /// <summary>
    /// A 0/1 flag swapped with Interlocked.Exchange, so host subscriptions are attached or detached
    /// at most once per transition even under repeated or concurrent calls.
    /// </summary>
    private int _initialized;

    internal MiracastRuntimeService(MiracastRuntimeDependencies dependencies)
    {
        _dependencies = dependencies;
    }

    /// <summary>
    /// Gets the shared service instance.
    /// </summary>
    public static MiracastRuntimeService Instance => _instance.Value;

    /// <summary>
    /// Raised on the UI thread when the runtime state changes.
    /// </summary>
    public event Action<MiracastStateChange>? StateChanged;

    /// <summary>
    /// Raised on the UI thread when the frontend projection mode must be synchronized.
    /// </summary>
    public event Action<MiracastFrontendModeSync>? FrontendModeSyncRequested;

    /// <summary>
    /// Raised on the UI thread when the window picker should be hidden.
    /// </summary>
    public event Action<string>? SelectWindowHideRequested;

    /// <summary>
    /// Raised on the UI thread when verification completes.
    /// </summary>
    public event Action<MiracastVerifyResultChange>? VerifyResultChanged;

    /// <summary>
    /// Raised on the UI thread when local LanviRa playback conflicts with another transmitter.
    /// </summary>
    public event Action<MiracastLanviRaProcessingRequest>? LanviRaProcessingRequested;

    /// <summary>
    /// Raised on the UI thread when an earlier LanviRa question is no longer pending.
    /// </summary>
    public event Action<MiracastLanviRaProcessingResolution>? LanviRaProcessingResolved;

    /// <summary>
    /// Raised on the UI thread when the active monitor position changes.
    /// </summary>
    public event Action<MiracastMonitorPositionChange>? MonitorPositionChanged;

    /// <summary>
    /// Raised on the UI thread when SmartShare reports a device identity change.
    /// </summary>
    public event Action<MiracastDeviceIdentityChange>? DeviceIdentityChanged;

    /// <summary>
    /// Initializes the runtime service and SmartShare host event subscriptions once.
    /// </summary>
    public void Initialize()
    {
        // Exchange returns the previous value, so a second call sees 1 and returns. Without this
        // check, the handlers would be attached twice and every host event would be published
        // twice.
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        // Host events can arrive on any thread. Each handler either forwards through RunOnUi or
        // updates the coordinator before it posts.
        _dependencies.Host.RuntimeStateChanged += OnSmartShareRuntimeStateChanged;
        _dependencies.Host.FirstPictureChanged += OnSmartShareFirstPictureChanged;
        _dependencies.Host.SelectWindowHideRequested += OnSmartShareSelectWindowHideRequested;
        _dependencies.Host.VerifyResultChanged += OnSmartShareVerifyResultChanged;
        _dependencies.Host.LanviRaProcessingRequested += OnSmartShareLanviRaProcessingRequested;
        _dependencies.Host.LanviRaProcessingResolved += OnSmartShareLanviRaProcessingResolved;
        _dependencies.Host.MonitorPositionChanged += OnSmartShareMonitorPositionChanged;
        _dependencies.Host.DeviceIdentityChanged += OnSmartShareDeviceIdentityChanged;
        Log.Info("Miracast runtime service initialized");
    }

    /// <summary>
    /// Detaches SmartShare event subscriptions.
    /// </summary>
    public void Shutdown()
    {
        // Mirrors Initialize. Calling Shutdown when the service was never initialized, or calling
        // it twice, is a no-op.
        if (Interlocked.Exchange(ref _initialized, 0) == 0)
        {
            return;
        }

        _dependencies.Host.RuntimeStateChanged -= OnSmartShareRuntimeStateChanged;
        _dependencies.Host.FirstPictureChanged -= OnSmartShareFirstPictureChanged;
        _dependencies.Host.SelectWindowHideRequested -= OnSmartShareSelectWindowHideRequested;
        _dependencies.Host.VerifyResultChanged -= OnSmartShareVerifyResultChanged;
        _dependencies.Host.LanviRaProcessingRequested -= OnSmartShareLanviRaProcessingRequested;
        _dependencies.Host.LanviRaProcessingResolved -= OnSmartShareLanviRaProcessingResolved;
        _dependencies.Host.MonitorPositionChanged -= OnSmartShareMonitorPositionChanged;
        _dependencies.Host.DeviceIdentityChanged -= OnSmartShareDeviceIdentityChanged;
        // Canceling the timers makes every monitor return through its OperationCanceledException
        // path, so none of them publishes a Failed state after shutdown.
        CancelAllOperationTimeouts();
        _coordinator.Reset();
        Log.Info("Miracast runtime service shut down");
    }

    /// <summary>
    /// Starts a new Miracast projection or switches the projection mode of the active one.
    /// </summary>
    /// <param name="deviceId">Hashed transmitter ID to project from.</param>
    /// <param name="mode">Requested projection mode.</param>
    /// <param name="selectWindow">Optional window ID selected in specialized mode.</param>
    /// <returns><c>true</c> when the SmartShare client accepted the operation; otherwise <c>false</c>.</returns>
    public async Task<bool> StartOrSwitchAsync(
        string deviceId,
        MiracastProjectionMode mode,
        ulong? selectWindow = null)
    {
        // Invalid input is refused before anything else happens: no pending operation is opened,
        // nothing is published and the host is not called.
        if (string.IsNullOrWhiteSpace(deviceId) || mode == MiracastProjectionMode.Unknown)
        {
            Log.Warn("Miracast operation ignored: device ID or mode is invalid");
            return false;
        }

        // From here on, the snapshot's own DeviceId is used in place of the caller's string, so
        // the coordinator, published changes and the host all receive the same identifier.
        MiracastDeviceSnapshot? device = _dependencies.Devices.Find(deviceId);
        if (device == null)
        {
            Log.Warn($"Miracast operation ignored: device not found, " +
                $"device={AppLog.MaskDeviceId(deviceId)}");
            return false;
        }

        MiracastProjectionMode currentMode = device.Mode;
        // A device counts as active when it is connected or opened. The coordinator uses this
        // together with currentMode to decide what kind of operation to open, and that kind is
        // read back as pending.Operation below.
        bool activeProjection = device.IsConnected || device.IsOpened;
        string canonicalDeviceId = device.DeviceId;

        MiracastPendingOperation? pending = _coordinator.TryBeginStartOrSwitch(
            canonicalDeviceId,
            mode,
            activeProjection,
            currentMode,
            AreDeviceIdsEquivalent);

        // A null result means the coordinator did not admit the request; the log wording treats
        // this as another operation already being in flight.
        if (pending == null)
        {
            Log.Warn($"Miracast operation ignored while another operation is pending: " +
                $"device={AppLog.MaskDeviceId(deviceId)}, targetMode={mode}");
            return false;
        }

        // Connecting is published before the RPC with the target mode, so the device list shows
        // the device opening in the requested mode at once.
        Publish(new MiracastStateChange(
            canonicalDeviceId,
            MiracastRuntimeState.Connecting,
            MiracastFailureReason.Unknown,
            true,
            mode,
            false,
            pending.Operation));
        // The timer is armed before the host is awaited. A call that hangs, or a host that never
        // calls back, therefore still ends in a Failed state after OperationTimeout.
        StartOperationTimeout(pending);
        Log.Info($"Miracast operation started: operation={pending.Operation}, " +
            $"device={AppLog.MaskDeviceId(deviceId)}, currentMode={currentMode}, " +
            $"targetMode={mode}, generation={pending.Generation}");

        try
        {
            int hostMode = SmartShareProtocol.ToHostMiracastMode(mode);
            bool accepted;
            // A switch carries no device ID; only the new host mode and the optional window are
            // sent.
            if (pending.Operation == MiracastOperation.Switch)
            {
                accepted = await _dependencies.Host.SwitchModeAsync(hostMode, selectWindow);
            }
            else
            {
                accepted = await _dependencies.Host.StartAsync(
                    canonicalDeviceId,
                    hostMode,
                    selectWindow);
            }

            // A rejection closes the pending operation at once. An accepted call leaves it open
            // until a host callback, a switch first picture or the timeout completes it.
            if (!accepted)
            {
                PublishOperationFailure(pending, "rpc-rejected");
            }

            return accepted;
        }
        catch (Exception ex)
        {
            Log.Error($"Miracast operation failed: device={AppLog.MaskDeviceId(deviceId)}, " +
                $"mode={mode}, error={AppLog.MaskMessage(ex.Message)}", ex);
            // The exception is turned into false for the caller, but the failure path still closes
            // the pending generation, publishes Failed and cancels the timer.
            PublishOperationFailure(pending, "rpc-exception");
            return false;
        }
    }

    /// <summary>
    /// Sends a WebView Miracast operation RPC while applying the same state tracking as direct calls.
    /// Requests that cannot be tracked are forwarded unchanged.
    /// </summary>
    internal async Task<string> InvokeOperationResultRawAsync(
        string method,
        string paramsJson,
        CancellationToken cancellationToken = default)
    {
        // Unsupported methods throw instead of being forwarded, so callers are expected to gate on
        // IsOperationMethod first.
        if (!IsOperationMethod(method))
        {
            throw new ArgumentOutOfRangeException(nameof(method), method, "Unsupported Miracast operation.");
        }

        // Stop and cancel take their own paths because their parameters are never parsed for a
        // device or a mode.
        if (method == StopMethod)
        {
            return await StopResultRawAsync(paramsJson, cancellationToken).ConfigureAwait(false);
        }

        if (method == CancelMethod)
        {
            return await CancelResultRawAsync(paramsJson, cancellationToken).ConfigureAwait(false);
        }

        // A request that cannot be parsed is still forwarded unchanged, and the WebView gets the
        // host's raw reply. No state is published and no timer is armed for it.
        if (!TryParseStartOrSwitchRequest(method, paramsJson, out string deviceId, out MiracastProjectionMode mode))
        {
            Log.Warn($"Miracast WebView operation is not tracked: invalid request, method={method}");
            return await _dependencies.Host.InvokeResultRawAsync(method, paramsJson, cancellationToken)
                .ConfigureAwait(false);
        }

        // The parser reads idhash only for start requests, so a switch normally arrives here
        // without an ID and falls back to the app-tracked or host-reported active device.
        if (method == SwitchModeMethod && string.IsNullOrWhiteSpace(deviceId))
        {
            deviceId = ResolveActiveDeviceId();
        }

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            Log.Warn($"Miracast WebView operation is not tracked: active device unavailable, " +
                $"method={method}, targetMode={mode}");
            return await _dependencies.Host.InvokeResultRawAsync(method, paramsJson, cancellationToken)
                .ConfigureAwait(false);
        }

        MiracastDeviceSnapshot? device = _dependencies.Devices.Find(deviceId);
        if (device == null)
        {
            Log.Warn($"Miracast WebView operation is not tracked: device not found, " +
                $"method={method}, device={AppLog.MaskDeviceId(deviceId)}, targetMode={mode}");
            return await _dependencies.Host.InvokeResultRawAsync(method, paramsJson, cancellationToken)
                .ConfigureAwait(false);
        }

        string canonicalDeviceId = device.DeviceId;
        MiracastPendingOperation? pending = _coordinator.TryBeginStartOrSwitch(
            canonicalDeviceId,
            mode,
            device.IsConnected || device.IsOpened,
            device.Mode,
            AreDeviceIdsEquivalent);
        // Unlike StartOrSwitchAsync, which returns false, this path throws so the WebView caller
        // receives an error rather than a result string. The host RPC is not sent.
        if (pending == null)
        {
            Log.Warn($"Miracast WebView operation rejected while another operation is pending: " +
                $"method={method}, device={AppLog.MaskDeviceId(canonicalDeviceId)}, " +
                $"targetMode={mode}");
            throw new InvalidOperationException("A Miracast operation is already pending.");
        }

        Publish(new MiracastStateChange(
            canonicalDeviceId,
            MiracastRuntimeState.Connecting,
            MiracastFailureReason.Unknown,
            true,
            mode,
            false,
            pending.Operation));
        StartOperationTimeout(pending);
        Log.Info($"Miracast WebView operation started: operation={pending.Operation}, " +
            $"device={AppLog.MaskDeviceId(canonicalDeviceId)}, currentMode={device.Mode}, " +
            $"targetMode={mode}, generation={pending.Generation}");

        // Only a start registers the active device with the host before the call. The failure
        // paths call ForgetActiveDevice when the connection is not preserved, which clears it
        // again.
        if (method == StartMethod)
        {
            _dependencies.Host.RememberActiveDevice(canonicalDeviceId);
        }

        try
        {
            string result = await _dependencies.Host
                .InvokeResultRawAsync(method, paramsJson, cancellationToken)
                .ConfigureAwait(false);
            // The raw result is returned whether or not it parses as OK. A non-OK reply only
            // closes the pending operation and publishes Failed.
            if (!SmartShareProtocol.ParseOkResult(result))
            {
                PublishOperationFailure(pending, "webview-rpc-rejected");
            }

            return result;
        }
        catch (Exception ex)
        {
            Log.Error($"Miracast WebView operation failed: method={method}, " +
                $"device={AppLog.MaskDeviceId(canonicalDeviceId)}, mode={mode}, " +
                $"error={AppLog.MaskMessage(ex.Message)}", ex);
            // Failure is published before rethrowing, so the device list leaves Connecting even
            // though the caller sees the exception.
            PublishOperationFailure(pending, "webview-rpc-exception");
            throw;
        }
    }

    /// <summary>
    /// Shared with the code that decides which WebView calls are routed here rather than sent to
    /// the host directly.
    /// </summary>
    internal static bool IsOperationMethod(string method)
    {
        return method == StartMethod ||
            method == SwitchModeMethod ||
            method == StopMethod ||
            method == CancelMethod;
    }

    /// <summary>
    /// Stops the active Miracast projection for the supplied device.
    /// </summary>
    public async Task<bool> StopAsync(string deviceId)
    {
        // A missing device is not rejected here. Instead, inactive and Unknown are passed, the
        // caller's ID is used as a fallback, and the coordinator decides.
        MiracastDeviceSnapshot? device = _dependencies.Devices.Find(deviceId);
        MiracastProjectionMode previousMode = device?.Mode ?? MiracastProjectionMode.Unknown;
        bool activeProjection = device != null && (device.IsConnected || device.IsOpened);
        MiracastPendingOperation? pending = _coordinator.TryBeginStop(
            device?.DeviceId ?? deviceId,
            activeProjection,
            previousMode,
            AreDeviceIdsEquivalent);
        if (pending == null)
        {
            Log.Warn($"Stop Miracast ignored: no active connection or another operation is pending, " +
                $"device={AppLog.MaskDeviceId(deviceId)}");
            return false;
        }

        // Disconnecting carries the previous mode. ApplyDeviceState then keeps the device
        // connected in that mode, unconfirmed, until Disconnected arrives; when the previous mode
        // is Unknown, it leaves the device list untouched.
        Publish(new MiracastStateChange(
            pending.DeviceId,
            MiracastRuntimeState.Disconnecting,
            MiracastFailureReason.Unknown,
            true,
            pending.PreviousMode,
            true,
            MiracastOperation.Stop));
        // Stop gets the same timeout as start and switch, so a stop the host never confirms still
        // ends in Failed.
        StartOperationTimeout(pending);

        try
        {
            bool accepted = await _dependencies.Host.StopAsync();
            if (!accepted)
            {
                PublishOperationFailure(pending, "stop-rpc-rejected");
            }

            return accepted;
        }
        catch (Exception ex)
        {
            Log.Error($"Stop Miracast failed: device={AppLog.MaskDeviceId(deviceId)}, " +
                $"error={AppLog.MaskMessage(ex.Message)}", ex);
            PublishOperationFailure(pending, "stop-rpc-exception");
            return false;
        }
    }

    /// <summary>
    /// Cancels the in-flight Miracast authorization or connection for the supplied device.
    /// </summary>
    public async Task<bool> CancelAsync(string deviceId)
    {
        // Cancel opens no pending operation and arms no timer. Completion arrives through the
        // host's Canceled callback, which OnSmartShareRuntimeStateChanged matches against whatever
        // operation is pending.
        try
        {
            bool accepted = await _dependencies.Host.CancelAsync();
            if (!accepted)
            {
                // When the host refuses, the device goes back to opening in its current mode. Find
                // runs inside the posted action, so the mode is read when the dispatcher runs it,
                // and Clone is used if the device is gone by then.
                RunOnUi(() => _dependencies.Devices.SetOpening(
                    deviceId,
                    _dependencies.Devices.Find(deviceId)?.Mode ?? MiracastProjectionMode.Clone));
            }
            return accepted;
        }
        catch (Exception ex)
        {
            Log.Error($"Cancel Miracast failed: device={AppLog.MaskDeviceId(deviceId)}, " +
                $"error={AppLog.MaskMessage(ex.Message)}", ex);
            RunOnUi(() => _dependencies.Devices.SetOpening(
                deviceId,
                _dependencies.Devices.Find(deviceId)?.Mode ?? MiracastProjectionMode.Clone));
            return false;
        }
    }

    /// <summary>
    /// Submits the verification code entered by the user.
    /// </summary>
    public async Task<bool> InputVerifyCodeAsync(string verifyCode)
    {
        try
        {
            // Host exceptions are logged and turned into false; a false reply from the host is
            // returned as is.
            return await _dependencies.Host.InputVerifyCodeAsync(verifyCode);
        }
        catch (Exception ex)
        {
            Log.Error($"Submit Miracast verify code failed: error={AppLog.MaskMessage(ex.Message)}", ex);
            return false;
        }
    }

    /// <summary>
    /// Tells SmartShare that the local verification dialog timed out.
    /// </summary>
    public async Task<bool> NotifyVerifyCodeTimeoutAsync(string deviceId)
    {
        try
        {
            bool accepted = await _dependencies.Host.NotifyVerifyCodeTimeoutAsync();
            if (!accepted)
            {
                Log.Warn($"Notify Miracast verify code timeout was rejected: device={AppLog.MaskDeviceId(deviceId)}");
            }

            // The local cancellation is published even when the host rejects the notice; the
            // rejection is only logged. The device therefore leaves the verifying state in every
            // case.
            PublishCanceled(deviceId, "verify-timeout");
            return accepted;
        }
        catch (Exception ex)
        {
            Log.Error($"Notify Miracast verify code timeout failed: " +
                $"device={AppLog.MaskDeviceId(deviceId)}, " +
                $"error={AppLog.MaskMessage(ex.Message)}", ex);
            PublishCanceled(deviceId, "verify-timeout-rpc-exception");
            return false;
        }
    }

    /// <summary>
    /// Starts or cancels the projector driver update for the supplied device.
    /// </summary>
    /// <param name="deviceId">Hashed transmitter ID to update.</param>
    /// <param name="cancel">True to cancel an in-flight update; false to start one.</param>
    public async Task<bool> UpdateDriverAsync(string deviceId, bool cancel)
    {
        // A blank ID never reaches the host; the method returns false with only a warning.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            Log.Warn("Miracast driver update ignored: device ID is empty");
            return false;
        }

        try
        {
            return await _dependencies.Host.UpdateDriverAsync(deviceId, cancel);
        }
        catch (Exception ex)
        {
            Log.Error($"Miracast driver update failed: device={AppLog.MaskDeviceId(deviceId)}, " +
                $"cancel={cancel}, error={AppLog.MaskMessage(ex.Message)}", ex);
            return false;
        }
    }

    /// <summary>
    /// Reports the user's choice for a LanviRa playback conflict.
    /// </summary>
    public async Task<MiracastLanviRaProcessingResolveStatus> ResolveLanviRaProcessingAsync(
        ulong requestId,
        bool confirmed)
    {
        try
        {
            // Exceptions are logged at warning level, without the exception object, and mapped to
            // Failed, so callers always receive a status rather than a fault.
            return await _dependencies.Host.ResolveLanviRaProcessingAsync(requestId, confirmed);
        }
        catch (Exception ex)
        {
            Log.Warn($"Resolve Miracast LanviRa conflict failed: requestId={requestId}, " +
                $"confirmed={confirmed}, errorType={ex.GetType().Name}, " +
                $"error={AppLog.MaskMessage(ex.Message)}");
            return MiracastLanviRaProcessingResolveStatus.Failed;
        }
    }

    /// <summary>
    /// Informs SmartShare about local window visibility.
    /// </summary>
    /// <param name="visible">True when the window is visible.</param>
    /// <param name="deviceId">Device the visibility update refers to.</param>
    public Task<bool> NotifyWindowVisibilityAsync(
        bool visible,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // A plain pass-through: host exceptions and cancellation propagate to the caller
        // unchanged.
        return _dependencies.Host.NotifyWindowVisibilityAsync(visible, deviceId, cancellationToken);
    }

    /// <summary>
    /// Compares two hashed Miracast device IDs using the SmartShare host's comparison.
    /// </summary>
    public bool AreDeviceIdsEquivalent(string? firstDeviceId, string? secondDeviceId)
    {
        // Passed as a delegate into every coordinator call, so pending-operation matching follows
        // the host's ID comparison rather than string equality.
        return _dependencies.Host.AreDeviceIdsEquivalent(firstDeviceId, secondDeviceId);
    }

    /// <summary>
    /// Returns the monitor position for the supplied device.
    /// </summary>
    public MiracastMonitorPosition GetMonitorPosition(string deviceId)
    {
        return _dependencies.Host.GetMonitorPosition(deviceId);
    }

    /// <summary>
    /// Loads the window list for the specialized-mode picker.
    /// </summary>
    public Task<IReadOnlyList<MiracastWindowInfo>> GetWindowListAsync(
        CancellationToken cancellationToken = default)
    {
        return _dependencies.Host.GetWindowListAsync(cancellationToken);
    }

    /// <summary>
    /// The pending operation is looked up before the switch because the Connecting and Verifying
    /// branch only enriches the change with it and never completes it.
    /// </summary>
    private void OnSmartShareRuntimeStateChanged(MiracastStateChange change)
    {
        MiracastPendingOperation? pending = _coordinator.GetPending(
            change.DeviceId,
            AreDeviceIdsEquivalent);
        switch (change.State)
        {
            // In-progress states do not complete anything. A blank device ID is filled from the
            // pending operation, and mode and operation are taken from the request, so the device
            // list shows the requested target mode rather than the host's.
            case MiracastRuntimeState.Connecting or MiracastRuntimeState.Verifying:
                change = change with
                {
                    DeviceId = ResolveDeviceId(change.DeviceId, pending),
                    Mode = pending?.TargetMode ?? change.Mode,
                    Operation = pending?.Operation ?? change.Operation
                };
                break;
            case MiracastRuntimeState.Connected:
                // Computed before CompleteConnected closes the pending operation. The mode counts
                // as confirmed when the host flags it, reports a known mode, or a pending request
                // named a known target.
                bool modeConfirmed = change.ModeConfirmed ||
                    change.Mode != MiracastProjectionMode.Unknown ||
                    (pending != null && pending.TargetMode != MiracastProjectionMode.Unknown);
                MiracastOperationResolution resolution = _coordinator.CompleteConnected(
                    change.DeviceId,
                    change.Mode,
                    AreDeviceIdsEquivalent);
                // An ignored Connected arrives while a stop is pending. Returning without
                // publishing keeps a late connect from reviving a device that is being stopped,
                // and the stop's timer keeps running.
                if (resolution.Ignored)
                {
                    AppLogger connectedLog = Log;
                    connectedLog.Debug(
                        $"Miracast connected callback ignored while stop is pending: " +
                        $"device={AppLog.MaskDeviceId(resolution.DeviceId)}, " +
                        $"generation={resolution.Pending?.Generation}");
                    return;
                }

                // Accepts null, so a Connected with no matching request still publishes without
                // touching any timer.
                CancelOperationTimeout(resolution.Pending);

                // The mode comes from the coordinator's resolution rather than the raw callback.
                // ApplyDeviceState later turns Unknown into Clone.
                change = change with
                {
                    DeviceId = resolution.DeviceId,
                    Mode = resolution.Mode,
                    Operation = resolution.Pending?.Operation ?? change.Operation,
                    ModeConfirmed = modeConfirmed
                };
                break;
            // Failed and Rejected complete in the same way. ConnectionPreserved from the
            // coordinator tells ApplyDeviceState whether to keep the device connected in its mode
            // or to show an error.
            case MiracastRuntimeState.Failed or MiracastRuntimeState.Rejected:
                MiracastOperationResolution failureResolution = _coordinator.CompleteFailure(
                    change.DeviceId,
                    AreDeviceIdsEquivalent);
                if (failureResolution.Ignored)
                {
                    Log.Debug($"Miracast failure callback ignored for unrelated device: " +
                        $"device={AppLog.MaskDeviceId(failureResolution.DeviceId)}");
                    return;
                }

                CancelOperationTimeout(failureResolution.Pending);

                change = change with
                {
                    DeviceId = failureResolution.DeviceId,
                    Mode = failureResolution.Mode,
                    ConnectionPreserved = failureResolution.ConnectionPreserved,
                    Operation = failureResolution.Pending?.Operation ?? change.Operation
                };
                // The host's active device is cleared only when the projection did not survive; a
                // failure that preserves the connection keeps it.
                if (!failureResolution.ConnectionPreserved)
                {
                    _dependencies.Host.ForgetActiveDevice(failureResolution.DeviceId);
                }
                break;
            // Disconnected keeps the host's mode and Normally flag. Normally later selects between
            // a clean disconnect and the retry error text.
            case MiracastRuntimeState.Disconnected:
                MiracastOperationResolution disconnectedResolution =
                    _coordinator.CompleteDisconnected(change.DeviceId, AreDeviceIdsEquivalent);
                if (disconnectedResolution.Ignored)
                {
                    Log.Debug($"Miracast disconnected callback ignored for unrelated device: " +
                        $"device={AppLog.MaskDeviceId(disconnectedResolution.DeviceId)}");
                    return;
                }

                CancelOperationTimeout(disconnectedResolution.Pending);

                change = change with
                {
                    DeviceId = disconnectedResolution.DeviceId,
                    Operation = disconnectedResolution.Pending?.Operation ?? change.Operation
                };
                break;
            // With no pending operation, the published operation defaults to Cancel rather than to
            // whatever the host reported.
            case MiracastRuntimeState.Canceled:
                MiracastOperationResolution canceledResolution =
                    _coordinator.CompleteCanceled(change.DeviceId, AreDeviceIdsEquivalent);
                if (canceledResolution.Ignored)
                {
                    Log.Debug($"Miracast canceled callback ignored without matching pending operation: " +
                        $"device={AppLog.MaskDeviceId(canceledResolution.DeviceId)}");
                    return;
                }

                CancelOperationTimeout(canceledResolution.Pending);

                change = change with
                {
                    DeviceId = canceledResolution.DeviceId,
                    Mode = canceledResolution.Mode,
                    ConnectionPreserved = canceledResolution.ConnectionPreserved,
                    Operation = canceledResolution.Pending?.Operation ?? MiracastOperation.Cancel
                };
                break;
        }

        // States without a branch, such as a host-sent Disconnecting, fall through and are
        // published exactly as received.
        Publish(change);
    }

    /// <summary>
    /// Pass-through handlers only marshal the host event onto the dispatcher; they keep no state.
    /// </summary>
    private void OnSmartShareSelectWindowHideRequested(string deviceId)
    {
        RunOnUi(() => SelectWindowHideRequested?.Invoke(deviceId));
    }

    private void OnSmartShareVerifyResultChanged(MiracastVerifyResultChange change)
    {
        RunOnUi(() => VerifyResultChanged?.Invoke(change));
    }

    private void OnSmartShareLanviRaProcessingRequested(MiracastLanviRaProcessingRequest request)
    {
        RunOnUi(() => LanviRaProcessingRequested?.Invoke(request));
    }

    private void OnSmartShareLanviRaProcessingResolved(MiracastLanviRaProcessingResolution resolution)
    {
        RunOnUi(() => LanviRaProcessingResolved?.Invoke(resolution));
    }

    private void OnSmartShareMonitorPositionChanged(MiracastMonitorPositionChange change)
    {
        RunOnUi(() => MonitorPositionChanged?.Invoke(change));
    }

    private void OnSmartShareDeviceIdentityChanged(MiracastDeviceIdentityChange change)
    {
        // The coordinator is updated on the host's thread before the UI event is posted, so later
        // callbacks that carry the new ID still match the pending operation.
        _coordinator.UpdateDeviceIdentity(change.OldDeviceId, change.NewDeviceId, AreDeviceIdsEquivalent);
        RunOnUi(() => DeviceIdentityChanged?.Invoke(change));
    }

    private void OnSmartShareFirstPictureChanged(MiracastFirstPictureChange change)
    {
        // Only first pictures that belong to a mode switch can complete anything; all others are
        // dropped.
        if (!change.IsSwitchMode)
        {
            return;
        }

        // A first picture in switch mode is taken as proof that the switch took effect. A null
        // Pending means no switch was open for this device.
        MiracastOperationResolution resolution = _coordinator.CompleteFirstPictureSwitch(
            change.DeviceId,
            AreDeviceIdsEquivalent);
        if (resolution.Pending == null)
        {
            Log.Debug("Miracast first picture ignored: no pending mode switch");
            return;
        }

        CancelOperationTimeout(resolution.Pending);

        Log.Info($"Miracast mode switch completed by first picture: " +
            $"device={AppLog.MaskDeviceId(resolution.DeviceId)}, mode={resolution.Mode}, " +
            $"generation={resolution.Pending.Generation}");
        // Publishes Connected for the Switch operation in the resolved mode, then asks the
        // frontend to align its own mode selector with that same mode.
        Publish(new MiracastStateChange(
            resolution.DeviceId,
            MiracastRuntimeState.Connected,
            MiracastFailureReason.Unknown,
            true,
            resolution.Mode,
            false,
            MiracastOperation.Switch,
            true));
        RunOnUi(() => FrontendModeSyncRequested?.Invoke(new MiracastFrontendModeSync(
            resolution.DeviceId,
            resolution.Mode)));
    }

    /// <summary>
    /// Both steps run in one posted action, so StateChanged subscribers reading the device list
    /// already see the new state.
    /// </summary>
    private void Publish(MiracastStateChange change)
    {
        RunOnUi(() =>
        {
            ApplyDeviceState(change);
            StateChanged?.Invoke(change);
        });
    }

    private void ApplyDeviceState(MiracastStateChange change)
    {
        // A change with a blank ID still raises StateChanged; only the device-list update is
        // skipped.
        if (string.IsNullOrWhiteSpace(change.DeviceId))
        {
            return;
        }

        MiracastDeviceSnapshot? device = _dependencies.Devices.Find(change.DeviceId);
        if (device == null)
        {
            Log.Warn($"Miracast state ignored: device not found, " +
                $"device={AppLog.MaskDeviceId(change.DeviceId)}, state={change.State}");
            return;
        }

        switch (change.State)
        {
            case MiracastRuntimeState.Connecting or MiracastRuntimeState.Verifying:
                _dependencies.Devices.SetOpening(device.DeviceId, change.Mode);
                break;
            case MiracastRuntimeState.Connected:
                // Example: a Connected change with Mode Unknown is stored as Clone, with
                // ModeConfirmed taken from the change.
                MiracastProjectionMode connectedMode =
                    change.Mode == MiracastProjectionMode.Unknown
                        ? MiracastProjectionMode.Clone
                        : change.Mode;
                _dependencies.Devices.SetConnected(
                    device.DeviceId,
                    connectedMode,
                    change.ModeConfirmed);
                break;
            // Without a known previous mode there is nothing to keep, so the device-list entry is
            // left as it was.
            case MiracastRuntimeState.Disconnecting:
                if (change.Mode != MiracastProjectionMode.Unknown)
                {
                    _dependencies.Devices.SetConnected(device.DeviceId, change.Mode, false);
                }
                break;
            case MiracastRuntimeState.Failed:
                // A failed switch on a live projection keeps the device connected, unconfirmed.
                // Otherwise a busy channel shows DeviceBusy and any other reason shows the retry
                // text.
                if (change.ConnectionPreserved && change.Mode != MiracastProjectionMode.Unknown)
                {
                    _dependencies.Devices.SetConnected(device.DeviceId, change.Mode, false);
                }
                else
                {
                    _dependencies.Devices.SetError(
                        device.DeviceId,
                        change.FailureReason == MiracastFailureReason.ChannelOccupied
                            ? _dependencies.Text.DeviceBusy
                            : _dependencies.Text.ConnectFailedRetry);
                }
                break;
            case MiracastRuntimeState.Rejected:
                // Same preservation rule as Failed, but a lost Rejected connection always shows
                // the retry text regardless of FailureReason.
                if (change.ConnectionPreserved && change.Mode != MiracastProjectionMode.Unknown)
                {
                    _dependencies.Devices.SetConnected(device.DeviceId, change.Mode, false);
                }
                else
                {
                    _dependencies.Devices.SetError(
                        device.DeviceId,
                        _dependencies.Text.ConnectFailedRetry);
                }
                break;
            case MiracastRuntimeState.Disconnected:
                // When Normally is false, the error flag is raised and the retry text is shown; a
                // normal disconnect passes an empty message.
                _dependencies.Devices.SetDisconnected(
                    device.DeviceId,
                    !change.Normally,
                    change.Normally ? string.Empty : _dependencies.Text.ConnectFailedRetry);
                break;
            case MiracastRuntimeState.Canceled:
                // A preserved cancel returns to connected, unconfirmed; otherwise the device is
                // disconnected without any error.
                if (change.ConnectionPreserved && change.Mode != MiracastProjectionMode.Unknown)
                {
                    _dependencies.Devices.SetConnected(device.DeviceId, change.Mode, false);
                }
                else
                {
                    _dependencies.Devices.SetDisconnected(device.DeviceId, false, string.Empty);
                }
                break;
        }
    }

    /// <summary>
    /// Completion is keyed by generation, not device ID. If a callback or the timeout has already
    /// closed generation 7, a late rejection for generation 7 finds no Pending and is only logged.
    /// </summary>
    private void PublishOperationFailure(MiracastPendingOperation pending, string source)
    {
        MiracastOperationResolution resolution = _coordinator.CompletePendingFailure(pending.Generation);
        if (resolution.Pending == null)
        {
            Log.Debug($"Miracast operation failure ignored after operation completed: " +
                $"operation={pending.Operation}, " +
                $"generation={pending.Generation}, source={source}");
            return;
        }

        CancelOperationTimeout(resolution.Pending);

        // The active device is forgotten only when the attempt did not leave an existing
        // projection in place.
        if (!resolution.ConnectionPreserved)
        {
            _dependencies.Host.ForgetActiveDevice(resolution.DeviceId);
        }

        Log.Warn($"Miracast operation did not complete: operation={pending.Operation}, " +
            $"device={AppLog.MaskDeviceId(resolution.DeviceId)}, " +
            $"previousMode={pending.PreviousMode}, targetMode={pending.TargetMode}, " +
            $"connectionPreserved={resolution.ConnectionPreserved}, " +
            $"generation={pending.Generation}, source={source}");
        // The failure is published with the coordinator's mode and preservation flag, so
        // ApplyDeviceState can restore a surviving projection rather than show an error.
        Publish(new MiracastStateChange(
            resolution.DeviceId,
            MiracastRuntimeState.Failed,
            MiracastFailureReason.Unknown,
            true,
            resolution.Mode,
            resolution.ConnectionPreserved,
            pending.Operation));
    }

    /// <summary>
    /// The stop parameters are never inspected; the target is always the active device as the app
    /// or the host tracks it.
    /// </summary>
    private async Task<string> StopResultRawAsync(
        string paramsJson,
        CancellationToken cancellationToken)
    {
        string activeDeviceId = ResolveActiveDeviceId();
        MiracastDeviceSnapshot? device = string.IsNullOrWhiteSpace(activeDeviceId)
            ? null
            : _dependencies.Devices.Find(activeDeviceId);
        MiracastPendingOperation? pending = _coordinator.TryBeginStop(
            device?.DeviceId ?? activeDeviceId,
            device != null && (device.IsConnected || device.IsOpened),
            device?.Mode ?? MiracastProjectionMode.Unknown,
            AreDeviceIdsEquivalent);
        // A stop that cannot be tracked is still sent to the host, so the WebView can stop a
        // projection the app does not know about.
        if (pending == null)
        {
            Log.Warn($"Miracast WebView stop is not tracked: no matching active connection, " +
                $"device={AppLog.MaskDeviceId(activeDeviceId)}");
            return await _dependencies.Host.InvokeResultRawAsync(StopMethod, paramsJson, cancellationToken)
                .ConfigureAwait(false);
        }

        Publish(new MiracastStateChange(
            pending.DeviceId,
            MiracastRuntimeState.Disconnecting,
            MiracastFailureReason.Unknown,
            true,
            pending.PreviousMode,
            true,
            MiracastOperation.Stop));
        // Armed after Disconnecting is published, matching the order used in StopAsync.
        StartOperationTimeout(pending);

        try
        {
            string result = await _dependencies.Host
                .InvokeResultRawAsync(StopMethod, paramsJson, cancellationToken)
                .ConfigureAwait(false);
            if (!SmartShareProtocol.ParseOkResult(result))
            {
                PublishOperationFailure(pending, "webview-stop-rpc-rejected");
            }

            return result;
        }
        catch (Exception ex)
        {
            Log.Error($"Miracast WebView stop failed: " +
                $"device={AppLog.MaskDeviceId(pending.DeviceId)}, " +
                $"error={AppLog.MaskMessage(ex.Message)}", ex);
            PublishOperationFailure(pending, "webview-stop-rpc-exception");
            throw;
        }
    }

    private async Task<string> CancelResultRawAsync(
        string paramsJson,
        CancellationToken cancellationToken)
    {
        // Resolved before the call so the same device is restored on both the rejection path and
        // the exception path.
        string deviceId = ResolveActiveDeviceId();
        try
        {
            string result = await _dependencies.Host
                .InvokeResultRawAsync(CancelMethod, paramsJson, cancellationToken)
                .ConfigureAwait(false);
            // With no resolvable active device there is nothing to restore, and the raw result is
            // returned unchanged.
            if (!SmartShareProtocol.ParseOkResult(result) && !string.IsNullOrWhiteSpace(deviceId))
            {
                RunOnUi(() => _dependencies.Devices.SetOpening(
                    deviceId,
                    _dependencies.Devices.Find(deviceId)?.Mode ?? MiracastProjectionMode.Clone));
            }

            return result;
        }
        catch (Exception ex)
        {
            Log.Error($"Miracast WebView cancel failed: " +
                $"device={AppLog.MaskDeviceId(deviceId)}, " +
                $"error={AppLog.MaskMessage(ex.Message)}", ex);
            // The device is restored before rethrowing so it does not stay in a canceling state
            // when the RPC faults.
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                RunOnUi(() => _dependencies.Devices.SetOpening(
                    deviceId,
                    _dependencies.Devices.Find(deviceId)?.Mode ?? MiracastProjectionMode.Clone));
            }

            throw;
        }
    }

    /// <summary>
    /// Prefers the ID of the operation the app is tracking and falls back to the host's own record.
    /// Both may be blank, which callers must handle.
    /// </summary>
    private string ResolveActiveDeviceId()
    {
        string appTrackedDeviceId = _coordinator.GetActiveDeviceId();
        return string.IsNullOrWhiteSpace(appTrackedDeviceId)
            ? _dependencies.Host.GetActiveDeviceId()
            : appTrackedDeviceId;
    }

    /// <summary>
    /// Succeeds only for a JSON object whose integer "mode" maps to a known mode; a start must also
    /// carry a non-blank string "idhash". Example: {"mode":N} for a start with no idhash returns
    /// false, and the same text for a switch returns true with an empty ID.
    /// </summary>
    private static bool TryParseStartOrSwitchRequest(
        string method,
        string paramsJson,
        out string deviceId,
        out MiracastProjectionMode mode)
    {
        deviceId = string.Empty;
        mode = MiracastProjectionMode.Unknown;
        try
        {
            using JsonDocument document = JsonDocument.Parse(paramsJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("mode", out JsonElement modeElement) ||
                !modeElement.TryGetInt32(out int rawMode))
            {
                return false;
            }

            mode = SmartShareProtocol.ParseMiracastProjectionMode(rawMode);
            if (mode == MiracastProjectionMode.Unknown)
            {
                return false;
            }

            if (method == StartMethod)
            {
                if (!root.TryGetProperty("idhash", out JsonElement deviceElement) ||
                    deviceElement.ValueKind != JsonValueKind.String)
                {
                    return false;
                }

                deviceId = deviceElement.GetString() ?? string.Empty;
                return !string.IsNullOrWhiteSpace(deviceId);
            }

            // Any other method yields false, although only start and switch requests are parsed
            // here.
            return method == SwitchModeMethod;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Mirrors the host Canceled branch but is driven locally. It does nothing when the coordinator
    /// reports no matching pending operation.
    /// </summary>
    private void PublishCanceled(string deviceId, string source)
    {
        MiracastOperationResolution resolution = _coordinator.CompleteCanceled(
            deviceId,
            AreDeviceIdsEquivalent);
        if (resolution.Ignored)
        {
            Log.Debug($"Local Miracast cancellation ignored without matching pending operation: " +
                $"device={AppLog.MaskDeviceId(resolution.DeviceId)}, source={source}");
            return;
        }

        CancelOperationTimeout(resolution.Pending);

        if (!resolution.ConnectionPreserved)
        {
            _dependencies.Host.ForgetActiveDevice(resolution.DeviceId);
        }

        Log.Info($"Miracast operation canceled locally: " +
            $"device={AppLog.MaskDeviceId(resolution.DeviceId)}, source={source}");
        Publish(new MiracastStateChange(
            resolution.DeviceId,
            MiracastRuntimeState.Canceled,
            MiracastFailureReason.Unknown,
            true,
            resolution.Mode,
            resolution.ConnectionPreserved,
            resolution.Pending?.Operation ?? MiracastOperation.Cancel));
    }

    /// <summary>
    /// The source is registered before the monitor starts, so a completion arriving immediately can
    /// already find and cancel it. Reusing a generation overwrites the previous entry.
    /// </summary>
    private void StartOperationTimeout(MiracastPendingOperation pending)
    {
        CancellationTokenSource timeout = new();
        lock (_timeoutSync)
        {
            _operationTimeouts[pending.Generation] = timeout;
        }

        // Deliberately not awaited: the monitor runs on its own and handles its own cancellation,
        // so the caller goes straight on to the host RPC.
        _ = MonitorOperationTimeoutAsync(pending, timeout);
    }

    private async Task MonitorOperationTimeoutAsync(
        MiracastPendingOperation pending,
        CancellationTokenSource timeout)
    {
        try
        {
            // Delaying through the injected TimeProvider lets the timeout be driven by a
            // controlled clock as well as by real time.
            await Task.Delay(
                    _dependencies.OperationTimeout,
                    _dependencies.TimeProvider,
                    timeout.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The pending operation is closed by generation. If a callback or an RPC failure got there
        // first, Pending is null and nothing more happens.
        MiracastOperationResolution resolution =
            _coordinator.CompletePendingFailure(pending.Generation);
        if (resolution.Pending == null)
        {
            return;
        }

        // Nothing is canceled here because the delay has already elapsed; the entry is only
        // removed and its source disposed.
        RemoveOperationTimeout(pending.Generation, cancel: false);

        if (!resolution.ConnectionPreserved)
        {
            _dependencies.Host.ForgetActiveDevice(resolution.DeviceId);
        }

        AppLogger log = Log;
        log.Warn($"Miracast operation timed out: operation={pending.Operation}, " +
            $"device={AppLog.MaskDeviceId(resolution.DeviceId)}, " +
            $"previousMode={pending.PreviousMode}, targetMode={pending.TargetMode}, " +
            $"connectionPreserved={resolution.ConnectionPreserved}, " +
            $"generation={pending.Generation}, " +
            $"timeoutMs={_dependencies.OperationTimeout.TotalMilliseconds:0}");
        Publish(new MiracastStateChange(
            resolution.DeviceId,
            MiracastRuntimeState.Failed,
            MiracastFailureReason.Unknown,
            true,
            resolution.Mode,
            resolution.ConnectionPreserved,
            pending.Operation));
    }

    /// <summary>
    /// Null is allowed because many resolutions carry no pending operation.
    /// </summary>
    private void CancelOperationTimeout(MiracastPendingOperation? pending)
    {
        if (pending != null)
        {
            RemoveOperationTimeout(pending.Generation, cancel: true);
        }
    }

    /// <summary>
    /// Removal happens under the lock, so only one caller obtains the source, and only that caller
    /// cancels and disposes it. Both steps run outside the lock.
    /// </summary>
    private void RemoveOperationTimeout(long generation, bool cancel)
    {
        CancellationTokenSource? timeout;
        lock (_timeoutSync)
        {
            if (!_operationTimeouts.Remove(generation, out timeout))
            {
                return;
            }
        }

        if (cancel)
        {
            timeout.Cancel();
        }

        timeout.Dispose();
    }

    /// <summary>
    /// The sources are copied and the map is cleared under the lock, then each one is canceled and
    /// disposed outside it. This stops every monitor before its delay ends.
    /// </summary>
    private void CancelAllOperationTimeouts()
    {
        CancellationTokenSource[] timeouts;
        lock (_timeoutSync)
        {
            timeouts = _operationTimeouts.Values.ToArray();
            _operationTimeouts.Clear();
        }

        foreach (CancellationTokenSource timeout in timeouts)
        {
            timeout.Cancel();
            timeout.Dispose();
        }
    }

    /// <summary>
    /// A host ID that is present wins. Otherwise the pending operation's ID is used, or an empty
    /// string when nothing is pending.
    /// </summary>
    private static string ResolveDeviceId(string? deviceId, MiracastPendingOperation? pending)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            return deviceId;
        }

        return pending?.DeviceId ?? string.Empty;
    }

    /// <summary>
    /// Every device-list mutation and every public event goes through this single dispatcher entry
    /// point.
    /// </summary>
    private void RunOnUi(Action action)
    {
        _dependencies.Dispatcher.Post(action);
    }
}
