/*
 * Runs voice enrollment for a web frontend. JavaScript calls start a chain that waits out any
 * earlier termination, may switch the microphone mode, polls the backend's
 * `get_microphone_status`, then sends `set_start_enroll`. Progress arrives through
 * `HandleBusinessEvent`, and each event is turned by the policy class into continue, complete,
 * abnormal or failure. Every state change is pushed to the web view as a `voiceprint_record_live`
 * event. A session counter is bumped by each start and each termination, so stale async
 * continuations compare their captured value and drop out. An enrollment generation counter
 * decides when a `set_cancel_enroll` cleanup is still owed, and the last enrollment time is kept
 * in the current user's registry.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Interop;
using RenroRix.Services.SmartShare;
using RenroRix.Settings;
using RenroRix.WebView;

namespace RenroRix.MeetingAssistant;

/// <summary>
/// Used as a singleton through `Instance`. Most state lives in plain fields, but
/// `_recordingSession` and the generation counters are read and changed with `Interlocked`, because
/// continuations check them after awaits.
/// </summary>
internal sealed class VoiceprintRecordingService : IDisposable
{
    private static readonly AppLogger Log = AppLog.For<VoiceprintRecordingService>();
    /// <summary>
    /// `Dispose` blocks at most this long for the termination task, then logs and returns.
    /// </summary>
    private static readonly TimeSpan DisposeTerminationTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Each backend call made by `InvokeAsync` is cancelled after this long.
    /// </summary>
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// If the microphone is still being checked this long after the status query starts, the start
    /// fails.
    /// </summary>
    private static readonly TimeSpan MicrophoneWarmupTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Enrollment fails with the `Timeout` issue after this long. The timer restarts whenever
    /// progress advances in an accepted way.
    /// </summary>
    private static readonly TimeSpan EnrollmentTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Computed once when the type initialises. Used only by the migration and deletion of the old
    /// JSON metadata file.
    /// </summary>
    private static readonly string? LegacyMetadataPath = GetLegacyMetadataPath();
    /// <summary>
    /// Subkey under `HKEY_CURRENT_USER` where the enrollment time string is stored.
    /// </summary>
    private const string MetadataRegistryPath = @"Software\MI\MivoLia";
    private const string RecordedAtValueName = "VoiceprintRecordedAt";
    /// <summary>
    /// Guards `_terminationTask`, so concurrent termination requests share one task and a new start
    /// can snapshot it.
    /// </summary>
    private readonly object _terminationSync = new();
    private Task _terminationTask = Task.CompletedTask;

    public static VoiceprintRecordingService Instance { get; } = new();

    /// <summary>
    /// Raised only when the cached has-data flag actually flips, and carries the new value.
    /// </summary>
    internal event Action<bool>? VoiceprintStateChanged;

    /// <summary>
    /// True from the start of the microphone check until the microphone is ready, fails or the
    /// session is terminated.
    /// </summary>
    private bool _checkingMicrophone;
    /// <summary>
    /// True from `BeginEnrollmentAsync` until completion, failure or termination. It also gates
    /// acceptance of `set_start_enroll` events.
    /// </summary>
    private bool _recording;
    /// <summary>
    /// Set once a new enrollment generation begins. It means the backend may still hold a partial
    /// enrollment that needs `set_cancel_enroll`.
    /// </summary>
    private bool _enrollmentCleanupRequired;
    /// <summary>
    /// The in-flight or last cleanup call, together with the enrollment generation it was issued
    /// for.
    /// </summary>
    private Task<RpcResponse>? _enrollmentCleanupTask;
    private long _enrollmentCleanupSession;
    /// <summary>
    /// Incremented once per enrollment attempt. Cleanup is owed only while
    /// `_cleanedEnrollmentGeneration` is lower. For example, with generation 3 and cleaned 2, a
    /// cancel is sent, and success sets cleaned to 3.
    /// </summary>
    private long _enrollmentGeneration;
    private long _cleanedEnrollmentGeneration;
    private CancellationTokenSource? _microphoneWarmupCts;
    private CancellationTokenSource? _enrollmentTimeoutCts;
    /// <summary>
    /// Blocks a second start between acceptance and the beginning of the microphone check, or until
    /// the start fails.
    /// </summary>
    private bool _startPending;
    /// <summary>
    /// Bumped by every accepted start and every real termination. Async work captures it and stops
    /// once it no longer matches.
    /// </summary>
    private long _recordingSession;
    /// <summary>
    /// Cached backend answer. When true, `GetVoiceprintInfoAsync` skips the backend query.
    /// </summary>
    private bool _hasEnrollTrainData;
    private bool _enableSmartTrackOnFinish;
    /// <summary>
    /// Mic mode to restore when enrollment is cancelled or finishes without enabling the other
    /// mode. Null means mic mode is left alone.
    /// </summary>
    private NsMicType? _restoreMicModeOnCancel;
    private bool _abnormal;
    /// <summary>
    /// Last values echoed to the frontend. `_lastMicResult` is reset to -1, the same value used
    /// when a status field is missing.
    /// </summary>
    private int _lastProgress;
    private int _lastResult;
    private int _lastNoise;
    private int _lastMicResult = -1;
    /// <summary>
    /// Either an empty string or a local time formatted as `yyyy-MM-dd HH:mm:ss`.
    /// </summary>
    private string _recordTime = string.Empty;
    private bool _disposed;

    private VoiceprintRecordingService()
    {
        // Reads the registry value, falling back to migrating the legacy file.
        _recordTime = LoadRecordedAt();
    }

    /// <summary>
    /// Stores the mic-mode options and then navigates the main window to the meeting assistant. If
    /// there is no `App`, or navigation fails, both options are cleared so a later termination
    /// won't change the mic mode.
    /// </summary>
    internal async Task ShowForSmartTrackEnrollmentAsync(NsMicType restoreMicModeOnCancel, bool enableSmartTrackOnFinish)
    {
        _enableSmartTrackOnFinish = enableSmartTrackOnFinish;
        _restoreMicModeOnCancel = restoreMicModeOnCancel;

        if (System.Windows.Application.Current is not App app ||
            !await app.OpenMainWindowIntentAsync(WebIntent.OpenMeetingAssistant).ConfigureAwait(true))
        {
            _enableSmartTrackOnFinish = false;
            _restoreMicModeOnCancel = null;
            Log.Warn("Voiceprint meeting assistant navigation failed");
        }
    }

    /// <summary>
    /// Microphone status events are claimed only while a check is running. Enrollment events are
    /// claimed only while recording. Any other method name returns true here, although
    /// `HandleBusinessEvent` returns false for it.
    /// </summary>
    public bool ShouldHandleBusinessEvent(string method)
    {
        if (string.Equals(method, "get_microphone_status", StringComparison.Ordinal))
        {
            return _checkingMicrophone;
        }

        return !string.Equals(method, "set_start_enroll", StringComparison.Ordinal) || _recording;
    }

    /// <summary>
    /// Returns true for the two known methods even when the event is dropped, and false for
    /// anything else. The session is read on the calling thread before marshalling, so a
    /// termination that runs in between makes the UI-side handler ignore the event.
    /// </summary>
    public bool HandleBusinessEvent(string method, string responseJson)
    {
        if (string.Equals(method, "get_microphone_status", StringComparison.Ordinal))
        {
            if (_checkingMicrophone)
            {
                var microphoneSession = Interlocked.Read(ref _recordingSession);
                RunOnUi(() =>
                {
                    // Re-checked because the microphone check may have ended between queueing this
                    // action and running it.
                    if (!_checkingMicrophone)
                    {
                        return;
                    }

                    // The same handler also receives the direct RPC reply from
                    // `StartRecordingForJsAsync`, so status can arrive by either route.
                    ApplyMicrophoneResponse(ParseResponse(responseJson), microphoneSession);
                });
            }

            return true;
        }

        if (!string.Equals(method, "set_start_enroll", StringComparison.Ordinal))
        {
            return false;
        }

        var enrollmentSession = Interlocked.Read(ref _recordingSession);
        RunOnUi(() => ApplyEnrollmentResponse(responseJson, enrollmentSession));
        return true;
    }

    /// <summary>
    /// Returns at once. Code 0 only means the start was accepted, and later progress and failures
    /// reach the frontend as live events. Code 1 comes with `invalid_type` or `recording` when the
    /// service is busy.
    /// </summary>
    internal Task<VoiceprintOperationJsResult> StartRecordingAsync(int type)
    {
        if (!VoiceprintRecordingPolicy.IsSupportedStartType(type))
        {
            return Task.FromResult(new VoiceprintOperationJsResult(1, "invalid_type"));
        }

        if (_recording || _checkingMicrophone || _startPending)
        {
            return Task.FromResult(new VoiceprintOperationJsResult(1, "recording"));
        }

        _startPending = true;
        // Incrementing here invalidates continuations from any earlier session before the new
        // chain starts.
        var session = Interlocked.Increment(ref _recordingSession);
        _ = StartAfterPreviousTerminationAsync(type, session);
        Log.Info($"Voiceprint recording start accepted: session={session}, type={type}");
        return Task.FromResult(new VoiceprintOperationJsResult(0, string.Empty));
    }

    /// <summary>
    /// Fire-and-forget. The result is success even if there was nothing to cancel.
    /// </summary>
    internal VoiceprintOperationJsResult CancelRecording()
    {
        _ = TerminateRecordingAsync();
        return new VoiceprintOperationJsResult(0, string.Empty);
    }

    /// <summary>
    /// Returns the in-flight termination if one is running. Returns a completed task when nothing
    /// is active, no cleanup is owed and no mic mode is pending. Otherwise it bumps the session and
    /// starts the core. The core runs synchronously up to its first incomplete await while the lock
    /// is held.
    /// </summary>
    internal Task TerminateRecordingAsync(bool restoreMicMode = true)
    {
        lock (_terminationSync)
        {
            if (!_terminationTask.IsCompleted)
            {
                return _terminationTask;
            }

            if (!_recording && !_checkingMicrophone && !_startPending &&
                !_enrollmentCleanupRequired && _restoreMicModeOnCancel is null)
            {
                return Task.CompletedTask;
            }

            var session = Interlocked.Increment(ref _recordingSession);
            _terminationTask = TerminateRecordingCoreAsync(session, restoreMicMode);
            return _terminationTask;
        }
    }

    /// <summary>
    /// `Task.Yield` makes `StartRecordingAsync` return before any of this work runs. The
    /// termination task is snapshotted under the lock and awaited, so a new enrollment never
    /// overlaps the previous cancel and mic-mode restore.
    /// </summary>
    private async Task StartAfterPreviousTerminationAsync(int type, long session)
    {
        await Task.Yield();
        Task previousTermination;
        lock (_terminationSync)
        {
            previousTermination = _terminationTask;
        }

        await previousTermination.ConfigureAwait(true);
        if (_disposed || !IsCurrentSession(session))
        {
            // A newer session owns `_startPending`, so the flag is cleared only when this session
            // is still current, which here means the service was disposed.
            if (IsCurrentSession(session))
            {
                _startPending = false;
            }

            return;
        }

        StopSessionTimeouts();
        ResetJsRecordingState();
        // Switches to single-mic mode only when a restore mode was recorded. A failed switch ends
        // the start with `cannot_start`.
        if (!await PrepareMicModeForEnrollmentAsync().ConfigureAwait(true))
        {
            _startPending = false;
            FinishStartWithFailure();
            return;
        }

        // A cancel during mic preparation bumped the session, and that termination already reset
        // the flags.
        if (!IsCurrentSession(session))
        {
            return;
        }

        // Flags are set before publishing so the frontend sees the checking state. Type 2 clears
        // existing data first, and other supported types start directly.
        _checkingMicrophone = true;
        _startPending = false;
        _abnormal = false;
        PublishVoiceprintLive();
        if (type == 2)
        {
            await ClearThenStartRecordingAsync(session).ConfigureAwait(true);
        }
        else
        {
            await StartRecordingForJsAsync(session).ConfigureAwait(true);
        }
    }

    internal VoiceprintRecordingJsResult GetLiveState()
    {
        return CreateVoiceprintLiveResult();
    }

    /// <summary>
    /// A cached positive answer is returned without a backend call. A negative or unknown cache
    /// triggers a query, which throws if the query fails.
    /// </summary>
    internal async Task<VoiceprintInfoJsResult> GetVoiceprintInfoAsync()
    {
        if (_hasEnrollTrainData)
        {
            return new VoiceprintInfoJsResult(1, _recordTime);
        }

        return await GetVoiceprintInfoFromBusinessAsync().ConfigureAwait(false);
    }

    private async Task<VoiceprintInfoJsResult> GetVoiceprintInfoFromBusinessAsync()
    {
        var response = await InvokeAsync("get_enroll_train_data");
        if (!response.Success)
        {
            throw new InvalidOperationException("Voiceprint state query failed");
        }

        // The backend reports existing training data as `result` 1. Any other value, or a missing
        // field, counts as none.
        SetHasEnrollTrainData(GetInt(response.Data, "result", 0) == 1);
        // With no data, the stored time is cleared from memory, the registry and the legacy file.
        // With data but no time, the time is reloaded.
        if (!_hasEnrollTrainData)
        {
            _recordTime = string.Empty;
            DeleteRecordedAt();
        }
        else if (string.IsNullOrEmpty(_recordTime))
        {
            _recordTime = LoadRecordedAt();
        }

        return new VoiceprintInfoJsResult(_hasEnrollTrainData ? 1 : 0, _recordTime);
    }

    private VoiceprintRecordingJsResult CreateVoiceprintLiveResult()
    {
        return CreateJsResult(0, string.Empty);
    }

    private void ResetJsRecordingState()
    {
        _lastProgress = 0;
        _lastResult = 0;
        _lastNoise = 0;
        _lastMicResult = -1;
    }

    /// <summary>
    /// The success flag is derived from `code` being 0. The rest is a snapshot of the current
    /// fields.
    /// </summary>
    private VoiceprintRecordingJsResult CreateJsResult(int code, string message)
    {
        return new VoiceprintRecordingJsResult(
            code,
            message,
            code == 0,
            _recording,
            _checkingMicrophone,
            _hasEnrollTrainData,
            _recordTime,
            VoiceprintRecordingPolicy.GetFrontendStatus(_abnormal),
            _lastProgress,
            _lastResult,
            _lastNoise,
            _lastMicResult);
    }

    /// <summary>
    /// Cancels any earlier monitor first, so only one warmup timer is live.
    /// </summary>
    private void StartMicrophoneWarmupTimeout(long session)
    {
        _microphoneWarmupCts?.Cancel();
        _microphoneWarmupCts?.Dispose();
        var cts = new CancellationTokenSource();
        _microphoneWarmupCts = cts;
        _ = MonitorMicrophoneWarmupAsync(session, cts.Token);
    }

    /// <summary>
    /// After the delay, the start fails only if this session is still current and still checking
    /// the microphone. A cancelled delay ends quietly.
    /// </summary>
    private async Task MonitorMicrophoneWarmupAsync(long session, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(MicrophoneWarmupTimeout, cancellationToken);
            if (!IsCurrentSession(session) || !_checkingMicrophone)
            {
                return;
            }

            Log.Warn($"Voiceprint microphone warmup timed out: session={session}");
            FinishStartWithFailure();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private void StopMicrophoneWarmupTimeout()
    {
        _microphoneWarmupCts?.Cancel();
        _microphoneWarmupCts?.Dispose();
        _microphoneWarmupCts = null;
    }

    /// <summary>
    /// Replaces any running enrollment timer. Called when recording begins and again when progress
    /// advances.
    /// </summary>
    private void StartEnrollmentTimeout(long session)
    {
        _enrollmentTimeoutCts?.Cancel();
        _enrollmentTimeoutCts?.Dispose();
        var cts = new CancellationTokenSource();
        _enrollmentTimeoutCts = cts;
        _ = MonitorEnrollmentTimeoutAsync(session, cts.Token);
    }

    /// <summary>
    /// Fails with `Timeout` only if the same session is still recording once the full period passes
    /// without a restart.
    /// </summary>
    private async Task MonitorEnrollmentTimeoutAsync(long session, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(EnrollmentTimeout, cancellationToken);
            if (!IsCurrentSession(session) || !_recording)
            {
                return;
            }

            Log.Warn($"Voiceprint enrollment timed out: session={session}");
            FinishEnrollmentWithFailure(VoiceprintRecordingIssue.Timeout);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Cancels and clears both the warmup timer and the enrollment timer.
    /// </summary>
    private void StopSessionTimeouts()
    {
        StopMicrophoneWarmupTimeout();
        _enrollmentTimeoutCts?.Cancel();
        _enrollmentTimeoutCts?.Dispose();
        _enrollmentTimeoutCts = null;
    }

    /// <summary>
    /// Fire-and-forget cleanup for the current generation. It does nothing if that generation is
    /// already cleaned, and it won't send a second cancel while one for the same generation is
    /// still running.
    /// </summary>
    private void StartEnrollmentCleanup()
    {
        if (!_enrollmentCleanupRequired)
        {
            return;
        }

        var generation = Interlocked.Read(ref _enrollmentGeneration);
        if (Interlocked.Read(ref _cleanedEnrollmentGeneration) >= generation)
        {
            _enrollmentCleanupRequired = false;
            return;
        }

        if (_enrollmentCleanupTask is { IsCompleted: false } &&
            _enrollmentCleanupSession == generation)
        {
            return;
        }

        var cleanupTask = InvokeAsync("set_cancel_enroll");
        _enrollmentCleanupTask = cleanupTask;
        _enrollmentCleanupSession = generation;
        _ = CompleteEnrollmentCleanupAsync(cleanupTask, generation);
    }

    /// <summary>
    /// Marks the generation as cleaned only if the tracked cleanup still belongs to it and the
    /// backend reported success. A failure leaves `_enrollmentCleanupRequired` set, so the next
    /// start retries.
    /// </summary>
    private async Task CompleteEnrollmentCleanupAsync(
        Task<RpcResponse> cleanup,
        long generation)
    {
        try
        {
            var response = await cleanup.ConfigureAwait(false);
            if (_enrollmentCleanupSession != generation || !response.Success)
            {
                return;
            }

            Interlocked.Exchange(ref _cleanedEnrollmentGeneration, generation);
            _enrollmentCleanupRequired = false;
            Log.Info($"Voiceprint enrollment cleanup completed: generation={generation}");
        }
        catch (Exception ex)
        {
            Log.Warn($"Voiceprint enrollment cleanup failed: generation={generation}, {AppLog.MaskMessage(ex.Message)}");
        }
    }

    /// <summary>
    /// Awaited before each new enrollment. Returns true when nothing is owed or cleanup succeeds.
    /// Returns false when the session is superseded or cleanup fails, and the caller then fails the
    /// start.
    /// </summary>
    private async Task<bool> CleanupPreviousEnrollmentAsync(long session)
    {
        if (!IsCurrentSession(session))
        {
            return false;
        }

        if (!_enrollmentCleanupRequired)
        {
            return true;
        }

        var requiredGeneration = Interlocked.Read(ref _enrollmentGeneration);
        if (Interlocked.Read(ref _cleanedEnrollmentGeneration) >= requiredGeneration)
        {
            _enrollmentCleanupRequired = false;
            return true;
        }

        var cleanupTask = _enrollmentCleanupTask;
        // Reuses a cleanup already issued for this generation instead of sending a duplicate
        // cancel.
        if (cleanupTask is not null && _enrollmentCleanupSession == requiredGeneration)
        {
            try
            {
                var response = await cleanupTask;
                if (!IsCurrentSession(session))
                {
                    return false;
                }

                if (response.Success)
                {
                    Interlocked.Exchange(
                        ref _cleanedEnrollmentGeneration,
                        requiredGeneration);
                    _enrollmentCleanupRequired = false;
                    return true;
                }
            }
            catch
            {
                if (!IsCurrentSession(session))
                {
                    return false;
                }
            }
        }

        // Re-checked because `CompleteEnrollmentCleanupAsync` may have cleared the flag while the
        // earlier task was awaited.
        if (!_enrollmentCleanupRequired)
        {
            return true;
        }

        try
        {
            cleanupTask = InvokeAsync("set_cancel_enroll");
            _enrollmentCleanupTask = cleanupTask;
            _enrollmentCleanupSession = requiredGeneration;
            var response = await cleanupTask;
            if (!IsCurrentSession(session))
            {
                return false;
            }

            // Another path may have replaced the tracked cleanup meanwhile, so success counts only
            // if it still belongs to this generation.
            if (_enrollmentCleanupSession == requiredGeneration && response.Success)
            {
                Interlocked.Exchange(
                    ref _cleanedEnrollmentGeneration,
                    requiredGeneration);
                _enrollmentCleanupRequired = false;
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Voiceprint previous enrollment cleanup failed: " + AppLog.MaskMessage(ex.Message));
        }

        return false;
    }

    private bool IsCurrentSession(long session)
    {
        return session == Interlocked.Read(ref _recordingSession);
    }

    /// <summary>
    /// Once old state is cleaned, the generation is bumped and cleanup is marked as owed before the
    /// status query, because the backend may hold state from here on. A status of "wait" is
    /// followed up by later business events, bounded by the warmup timer.
    /// </summary>
    private async Task StartRecordingForJsAsync(long session)
    {
        try
        {
            if (!await CleanupPreviousEnrollmentAsync(session))
            {
                if (IsCurrentSession(session))
                {
                    FinishStartWithFailure();
                }

                return;
            }

            if (!IsCurrentSession(session))
            {
                return;
            }

            Interlocked.Increment(ref _enrollmentGeneration);
            _enrollmentCleanupRequired = true;
            StartMicrophoneWarmupTimeout(session);
            var response = await InvokeAsync("get_microphone_status");
            if (IsCurrentSession(session))
            {
                ApplyMicrophoneResponse(response, session);
            }
        }
        catch (Exception ex)
        {
            if (!IsCurrentSession(session))
            {
                return;
            }

            Log.Warn("Voiceprint JS start failed: " + AppLog.MaskMessage(ex.Message));
            FinishStartWithFailure();
        }
    }

    private async Task TerminateRecordingCoreAsync(long session, bool restoreMicMode)
    {
        // Snapshotted before the flags are reset below, because those resets would hide whether
        // the backend may hold a partial enrollment.
        var hadPendingEnrollment = _recording || _enrollmentCleanupRequired;
        var generation = Interlocked.Read(ref _enrollmentGeneration);

        StopSessionTimeouts();
        _startPending = false;
        _checkingMicrophone = false;
        _recording = false;
        _abnormal = false;
        ResetJsRecordingState();
        // The frontend sees the idle state immediately, before any backend call completes.
        PublishVoiceprintLive();

        if (hadPendingEnrollment)
        {
            _enrollmentCleanupRequired = true;
            StartEnrollmentCleanup();
            var cleanupTask = _enrollmentCleanupTask;
            // Waits only for a cleanup belonging to the generation captured above. Its failure is
            // logged and doesn't stop the mic-mode restore.
            if (cleanupTask is not null && _enrollmentCleanupSession == generation)
            {
                try
                {
                    await cleanupTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Warn("Voiceprint termination failed: " + AppLog.MaskMessage(ex.Message));
                }
            }
        }

        if (restoreMicMode)
        {
            await RestoreMicModeForSmartTrackAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cleans up any earlier attempt, then asks the backend to clear stored data. A failed clear is
    /// only logged. Local state and the stored time are reset either way, and the normal start runs
    /// in the same session.
    /// </summary>
    private async Task ClearThenStartRecordingAsync(long session)
    {
        try
        {
            if (!await CleanupPreviousEnrollmentAsync(session))
            {
                if (IsCurrentSession(session))
                {
                    FinishStartWithFailure();
                }

                return;
            }

            if (!IsCurrentSession(session))
            {
                return;
            }

            var response = await InvokeAsync("set_clear_enroll_train_data");
            if (!IsCurrentSession(session))
            {
                return;
            }

            if (!response.Success)
            {
                Log.Warn("Voiceprint clear enrollment data failed; continuing for legacy compatibility");
            }

            SetHasEnrollTrainData(false);
            _recordTime = string.Empty;
            DeleteRecordedAt();
            _abnormal = false;
            _ = StartRecordingForJsAsync(session);
        }
        catch (Exception ex)
        {
            if (!IsCurrentSession(session))
            {
                return;
            }

            Log.Warn("Voiceprint clear then start failed: " + AppLog.MaskMessage(ex.Message));
            FinishStartWithFailure();
        }
    }

    /// <summary>
    /// Ignored unless this session is still recording. Missing numeric fields read as 0, and a
    /// missing `mic_result` maps to `DetectionFailed`. The policy decides the action from all
    /// fields.
    /// </summary>
    private void ApplyEnrollmentResponse(string responseJson, long session)
    {
        if (!_recording || !IsCurrentSession(session))
        {
            return;
        }

        var response = ParseResponse(responseJson);
        var micResult = GetMicrophoneStatus(response.Data, "mic_result");
        _lastMicResult = (int)micResult;
        var progress = GetInt(response.Data, "dw_progress", 0);
        var result = GetInt(response.Data, "dw_result", 0);
        var noise = GetInt(response.Data, "dw_noise", 0);
        var decision = VoiceprintRecordingPolicy.EvaluateEnrollment(
            response.Success,
            progress,
            result,
            noise,
            (int)micResult);
        var progressAdvanced = VoiceprintRecordingPolicy.ShouldRestartEnrollmentTimeout(
            _lastProgress,
            decision.Progress);
        _lastProgress = decision.Progress;
        // The timer restarts only when the policy says progress advanced, and only if the decision
        // keeps recording or postpones the failure. A stalled enrollment therefore still times
        // out.
        if (progressAdvanced)
        {
            if (decision.Action == VoiceprintRecordingAction.ContinueRecording ||
                VoiceprintRecordingPolicy.ShouldDelayEnrollmentFailure(decision.Issue))
            {
                Log.Info($"Voiceprint enrollment progress advanced; restarting timeout: session={session}, progress={decision.Progress}");
                StartEnrollmentTimeout(session);
            }
        }
        _lastResult = result;
        _lastNoise = noise;
        Log.Info($"Voiceprint enrollment progress: progress={decision.Progress}, result={result}, noise={noise}, mic_result={micResult}, action={decision.Action}, issue={decision.Issue}");

        switch (decision.Action)
        {
            case VoiceprintRecordingAction.ContinueRecording:
                _abnormal = false;
                PublishVoiceprintLive();
                break;

            case VoiceprintRecordingAction.Complete:
                StopSessionTimeouts();
                _checkingMicrophone = false;
                _recording = false;
                // Completion marks the current generation as cleaned, so no `set_cancel_enroll` is
                // sent for a finished enrollment.
                Interlocked.Exchange(ref _cleanedEnrollmentGeneration, Interlocked.Read(ref _enrollmentGeneration));
                _enrollmentCleanupRequired = false;
                SetHasEnrollTrainData(true);
                _recordTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                SaveRecordedAt(_recordTime);
                PublishVoiceprintLive();
                // Fire-and-forget. It either enables the other mic mode or restores the saved one.
                _ = ApplyMicModeAfterEnrollmentAsync();
                break;

            case VoiceprintRecordingAction.Abnormal:
                FinishEnrollmentWithAbnormal(decision.Issue);
                break;

            default:
                // For issues the policy postpones, the state is published and the enrollment
                // timeout decides the outcome.
                if (VoiceprintRecordingPolicy.ShouldDelayEnrollmentFailure(decision.Issue))
                {
                    Log.Info($"Voiceprint enrollment failure delayed until timeout: session={session}, issue={decision.Issue}");
                    PublishVoiceprintLive();
                    break;
                }

                FinishEnrollmentWithFailure(decision.Issue);
                break;
        }
    }

    /// <summary>
    /// Reports code 1 with the message to the frontend and marks the state abnormal. It sends a
    /// cancel only if cleanup is owed.
    /// </summary>
    private void FinishStartWithFailure(string message = "cannot_start")
    {
        StopSessionTimeouts();
        _checkingMicrophone = false;
        _recording = false;
        _abnormal = true;
        StartEnrollmentCleanup();
        PublishVoiceprintLive(1, message);
        _startPending = false;
    }

    /// <summary>
    /// Publishes with code 0 but sets `_lastResult` to 2, and `_lastNoise` to 3 for a timeout.
    /// These are the values echoed in the live result.
    /// </summary>
    private void FinishEnrollmentWithFailure(VoiceprintRecordingIssue issue = VoiceprintRecordingIssue.System)
    {
        StopSessionTimeouts();
        _checkingMicrophone = false;
        _recording = false;
        _enrollmentCleanupRequired = true;
        _abnormal = false;
        _lastResult = 2;
        if (issue == VoiceprintRecordingIssue.Timeout)
        {
            _lastNoise = 3;
        }

        StartEnrollmentCleanup();
        PublishVoiceprintLive();
    }

    /// <summary>
    /// Like a failure, but flagged abnormal with `_lastResult` reset to 0, so the frontend status
    /// comes from the abnormal path.
    /// </summary>
    private void FinishEnrollmentWithAbnormal(VoiceprintRecordingIssue issue)
    {
        StopSessionTimeouts();
        _checkingMicrophone = false;
        _recording = false;
        _enrollmentCleanupRequired = true;
        _abnormal = true;
        _lastResult = 0;
        StartEnrollmentCleanup();
        PublishVoiceprintLive();
        Log.Warn($"Voiceprint enrollment stopped by abnormal condition: issue={issue}");
    }

    /// <summary>
    /// A missing `delay_time` reads as -1. On `Wait` nothing changes and the warmup timer bounds
    /// the wait. Any action other than wait or begin fails the start, using the issue name as the
    /// message.
    /// </summary>
    private void ApplyMicrophoneResponse(RpcResponse response, long session)
    {
        if (!_checkingMicrophone || !IsCurrentSession(session))
        {
            return;
        }

        var status = GetMicrophoneStatus(response.Data, "mic_status");
        _lastMicResult = (int)status;
        var delayTime = GetInt(response.Data, "delay_time", -1);
        var decision = VoiceprintRecordingPolicy.EvaluateMicrophone(
            response.Success,
            (int)status,
            delayTime);
        switch (decision.Action)
        {
            case VoiceprintRecordingAction.Wait:
                Log.Debug($"Voiceprint microphone not ready: status={status}, delay_time={delayTime}");
                break;

            case VoiceprintRecordingAction.BeginEnrollment:
                Log.Info($"Voiceprint microphone ready: delay_time={delayTime}");
                StopMicrophoneWarmupTimeout();
                _checkingMicrophone = false;
                _abnormal = false;
                _ = BeginEnrollmentAsync(session);
                break;

            default:
                _abnormal = true;
                Log.Warn($"Voiceprint microphone unavailable: status={status}, issue={decision.Issue}");
                FinishStartWithFailure(decision.Issue.ToString());
                break;
        }
    }

    /// <summary>
    /// The `_recording` guard prevents a double start when readiness arrives both as the RPC reply
    /// and as a business event. The flag is set before the call, so progress events sent during it
    /// are accepted.
    /// </summary>
    private async Task BeginEnrollmentAsync(long session)
    {
        if (_recording || !IsCurrentSession(session))
        {
            return;
        }

        try
        {
            _recording = true;
            StartEnrollmentTimeout(session);
            var response = await InvokeAsync("set_start_enroll");
            if (!_recording || !IsCurrentSession(session))
            {
                return;
            }

            if (!response.Success)
            {
                FinishStartWithFailure("start_enroll_failed");
                return;
            }

            // `_startPending` may still be true here only if an earlier step left it, so it is
            // cleared once the backend accepts the enrollment.
            _startPending = false;
        }
        catch (Exception ex)
        {
            if (!IsCurrentSession(session))
            {
                return;
            }

            Log.Error("Voiceprint enrollment failed: " + AppLog.MaskMessage(ex.Message), ex);
            FinishEnrollmentWithFailure();
        }
    }

    /// <summary>
    /// Forces single-mic mode only when a restore mode was supplied. Any other start leaves the mic
    /// mode untouched and succeeds.
    /// </summary>
    private async Task<bool> PrepareMicModeForEnrollmentAsync()
    {
        if (_restoreMicModeOnCancel is null)
        {
            return true;
        }

        try
        {
            if (await NoiseSuppressionRpcService.Instance.SetMicModeAsync(NsMicType.Single).ConfigureAwait(false))
            {
                return true;
            }

            Log.Warn("Voiceprint prepare single mic mode failed");
        }
        catch (Exception ex)
        {
            Log.Warn("Voiceprint prepare single mic mode failed: " + AppLog.MaskMessage(ex.Message));
        }

        return false;
    }

    /// <summary>
    /// When requested, switches to smart-track mode after enrollment. Otherwise it falls back to
    /// restoring the saved mode.
    /// </summary>
    private async Task ApplyMicModeAfterEnrollmentAsync()
    {
        if (_enableSmartTrackOnFinish)
        {
            _enableSmartTrackOnFinish = false;
            _restoreMicModeOnCancel = null;
            await SetMicModeAfterVoiceprintAsync(NsMicType.SmartTrack, "enable smart track");
            return;
        }

        await RestoreMicModeForSmartTrackAsync();
    }

    private async Task RestoreMicModeForSmartTrackAsync()
    {
        // Both options are cleared before awaiting, so a second call does nothing.
        var restoreMode = _restoreMicModeOnCancel;
        _enableSmartTrackOnFinish = false;
        _restoreMicModeOnCancel = null;
        if (restoreMode is null)
        {
            return;
        }

        await SetMicModeAfterVoiceprintAsync(restoreMode.Value, "restore mic mode");
    }

    /// <summary>
    /// Failures are only logged, because mic-mode changes never change the enrollment outcome.
    /// </summary>
    private static async Task SetMicModeAfterVoiceprintAsync(NsMicType mode, string operation)
    {
        try
        {
            if (!await NoiseSuppressionRpcService.Instance.SetMicModeAsync(mode).ConfigureAwait(false))
            {
                Log.Warn($"Voiceprint {operation} failed");
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Voiceprint {operation} failed: " + AppLog.MaskMessage(ex.Message));
        }
    }

    /// <summary>
    /// Creates a client per call with empty parameters and a 120-second token. Exceptions from the
    /// call propagate to callers.
    /// </summary>
    private static async Task<RpcResponse> InvokeAsync(string method)
    {
        using var timeout = new CancellationTokenSource(RpcTimeout);
        using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");
        return ParseResponse(await rpc.InvokeJsonAsync(method, "{}", timeout.Token));
    }

    /// <summary>
    /// Success requires a JSON object whose `code` is the integer 0. Invalid JSON or a non-object
    /// root yields a failure with null data, and the raw text is kept either way.
    /// </summary>
    private static RpcResponse ParseResponse(string responseJson)
    {
        try
        {
            var root = JsonNode.Parse(responseJson) as JsonObject;
            return new RpcResponse(
                root?["code"]?.GetValue<int>() == 0,
                root?["data"] as JsonObject,
                responseJson);
        }
        catch
        {
            return new RpcResponse(false, null, responseJson);
        }
    }

    /// <summary>
    /// A missing, null or non-integer value returns the fallback instead of throwing.
    /// </summary>
    private static int GetInt(JsonObject? data, string name, int fallback)
    {
        try
        {
            return data?[name]?.GetValue<int>() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Maps the backend's integers 0 to 5 to named states. A missing field or any other value
    /// becomes `DetectionFailed`.
    /// </summary>
    private static MicrophoneStatus GetMicrophoneStatus(JsonObject? data, string name)
    {
        var value = GetInt(data, name, -1);
        return value switch
        {
            0 => MicrophoneStatus.ExternalDeviceConflict,
            1 => MicrophoneStatus.Available,
            2 => MicrophoneStatus.RecordingServiceUnavailable,
            3 => MicrophoneStatus.MicrophoneUnavailable,
            4 => MicrophoneStatus.Muted,
            5 => MicrophoneStatus.Recovering,
            _ => MicrophoneStatus.DetectionFailed
        };
    }

    private void SetHasEnrollTrainData(bool value)
    {
        if (_hasEnrollTrainData == value)
        {
            return;
        }

        _hasEnrollTrainData = value;
        VoiceprintStateChanged?.Invoke(value);
    }

    /// <summary>
    /// Does nothing when the main window isn't a `MainWindow`, for example before it exists.
    /// Otherwise it serializes the current snapshot as the event payload.
    /// </summary>
    private void PublishVoiceprintLive(int code = 0, string message = "")
    {
        if (System.Windows.Application.Current.MainWindow
            is not MainWindow mainWindow)
        {
            return;
        }

        if (JsonSerializer.SerializeToNode(
                CreateJsResult(code, message)) is JsonObject payload)
        {
            mainWindow.WebViewService.PublishEvent("voiceprint_record_live", payload);
        }
    }

    /// <summary>
    /// The registry value is tried first. A missing value, or an I/O or access error (which is
    /// logged), falls through to the legacy migration.
    /// </summary>
    private static string LoadRecordedAt()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(MetadataRegistryPath, false);
            if (key?.GetValue(RecordedAtValueName) is string value)
            {
                return value;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Voiceprint recording time load failed: " + AppLog.MaskMessage(ex.Message));
        }

        return MigrateLegacyRecordedAt();
    }

    /// <summary>
    /// Deletes the legacy file only after the registry write succeeds. Any failure is logged and
    /// not rethrown.
    /// </summary>
    private static void SaveRecordedAt(string recordedAt)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(MetadataRegistryPath, true)
                ?? throw new InvalidOperationException("无法创建声纹信息注册表项");
            key.SetValue(RecordedAtValueName, recordedAt, RegistryValueKind.String);
            DeleteLegacyMetadata();
        }
        catch (Exception ex)
        {
            Log.Warn("Voiceprint recording time save failed: " + AppLog.MaskMessage(ex.Message));
        }
    }

    private static void DeleteRecordedAt()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(MetadataRegistryPath, true);
            key?.DeleteValue(RecordedAtValueName, false);
            DeleteLegacyMetadata();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Voiceprint recording time delete failed: " + AppLog.MaskMessage(ex.Message));
        }
    }

    /// <summary>
    /// A legacy file with version 1 and a non-blank time is copied into the registry, which also
    /// deletes the file. Any other result deletes the file and yields an empty string.
    /// </summary>
    private static string MigrateLegacyRecordedAt()
    {
        SafeJsonFileStore.CleanupOrphanedTempFiles(LegacyMetadataPath!);
        var result = SafeJsonFileStore.Load<VoiceprintRecordingMetadata>(
            LegacyMetadataPath!,
            metadata => metadata.Version == 1);
        if (result.Status != FileLoadStatus.Ok || string.IsNullOrWhiteSpace(result.Value.RecordedAt))
        {
            DeleteLegacyMetadata();
            return string.Empty;
        }

        SaveRecordedAt(result.Value.RecordedAt);
        return result.Value.RecordedAt;
    }

    private static void DeleteLegacyMetadata()
    {
        try
        {
            File.Delete(LegacyMetadataPath!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Legacy voiceprint metadata delete failed: " + AppLog.MaskMessage(ex.Message));
        }
    }

    private static string? GetLegacyMetadataPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenroRix",
            "Settings",
            "voiceprint.json");
    }

    /// <summary>
    /// Drops the action when there is no application. It runs inline on the UI thread and is queued
    /// without waiting from any other thread.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Blocks the calling thread until termination finishes or `DisposeTerminationTimeout` passes.
    /// Setting `_disposed` first makes a pending start exit after it waits out this termination.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        WaitForTermination(TerminateRecordingAsync());
        GC.SuppressFinalize(this);
    }

    private static void WaitForTermination(Task terminationTask)
    {
        try
        {
            terminationTask.WaitAsync(DisposeTerminationTimeout).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            Log.Warn($"Voiceprint termination did not complete within {DisposeTerminationTimeout.TotalSeconds:0}s");
        }
        catch (Exception ex)
        {
            Log.Warn("Voiceprint termination during dispose failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
        }
    }

    /// <summary>
    /// Private names for the backend's integer microphone codes, with -1 reserved for an unreadable
    /// value.
    /// </summary>
    private enum MicrophoneStatus
    {
        DetectionFailed = -1,
        ExternalDeviceConflict = 0,
        Available = 1,
        RecordingServiceUnavailable = 2,
        MicrophoneUnavailable = 3,
        Muted = 4,
        Recovering = 5
    }

    /// <summary>
    /// `Data` is null when the reply isn't a JSON object or has no `data` object.
    /// </summary>
    private sealed record RpcResponse(bool Success, JsonObject? Data, string RawJson);
}
