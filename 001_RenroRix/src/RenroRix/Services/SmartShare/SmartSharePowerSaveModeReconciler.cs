/*
 * Keeps a remote power-save setting in step with the latest requested value. Callers record the
 * desired value and connection changes under one lock, and a single background loop pushes the
 * value through the supplied sync delegate until the value accepted on the current connection
 * matches it. The loop compares version counters for the connection and for the desired value,
 * captured before each attempt, to tell whether a result is stale when it returns. Failed or
 * timed-out attempts on an unchanged connection are retried with a doubling delay capped at the
 * maximum. Disconnecting or disposing ends the loop, and a later update or reconnect starts a new
 * one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// Converges DevCollabService power-save mode state from a confirmed connection lifetime.
/// </summary>
internal sealed class SmartSharePowerSaveModeReconciler : IDisposable
{
    /// <summary>
    /// Cancelled by Dispose and linked into each attempt's timeout token and the retry delay, so
    /// disposal aborts whichever one is pending.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly Func<bool, CancellationToken, Task<bool>> _syncAsync;
    private readonly Action<string, Exception?> _logFailure;
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _initialRetryDelay;
    private readonly TimeSpan _maxRetryDelay;
    /// <summary>
    /// Guards every mutable field below; the worker only reads or changes them while holding it.
    /// </summary>
    private readonly object _sync = new();

    private bool _disposed;
    private bool _connected;
    /// <summary>
    /// Bumped on each real connect or disconnect flip, so an attempt that captured an older value
    /// knows the transport changed while it ran.
    /// </summary>
    private long _connectionVersion;
    private Task _workerTask = Task.CompletedTask;
    /// <summary>
    /// Set when a loop is started and cleared only by the loop as it decides to exit, so
    /// EnsureWorkerLocked never starts a second loop.
    /// </summary>
    private bool _workerRunning;
    private bool _hasDesiredState;
    private bool _desiredPowerSaveMode;
    /// <summary>
    /// Bumped on every update, even one that repeats the same value.
    /// </summary>
    private long _desiredVersion;
    /// <summary>
    /// The last value accepted on the current connection; it is cleared on disconnect.
    /// </summary>
    private bool _hasAcknowledgedState;
    private bool _acknowledgedPowerSaveMode;

    /// <summary>
    /// Creates a reconciler with explicit convergence policy.
    /// </summary>
    /// <param name="initiallyConnected">Whether DevCollabService is connected when this reconciler is created.</param>
    /// <param name="syncAsync">Synchronization operation. It must return true only after DevCollabService accepts the operation.</param>
    /// <param name="logFailure">Failure logger.</param>
    /// <param name="timeout">Per-attempt timeout.</param>
    /// <param name="initialRetryDelay">Delay before the first retry.</param>
    /// <param name="maxRetryDelay">Maximum retry delay.</param>
    public SmartSharePowerSaveModeReconciler(
        bool initiallyConnected,
        Func<bool, CancellationToken, Task<bool>> syncAsync,
        Action<string, Exception?> logFailure,
        TimeSpan timeout,
        TimeSpan initialRetryDelay,
        TimeSpan maxRetryDelay)
    {
        ArgumentNullException.ThrowIfNull(syncAsync);
        ArgumentNullException.ThrowIfNull(logFailure);
        // Both the timeout and the first delay must be positive, and the cap may not be below the
        // first delay: 1s and 30s pass, 2s and 1s throw.
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        if (initialRetryDelay <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(initialRetryDelay));
        }
        if (maxRetryDelay < initialRetryDelay)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRetryDelay));
        }

        _connected = initiallyConnected;
        _syncAsync = syncAsync;
        _logFailure = logFailure;
        _timeout = timeout;
        _initialRetryDelay = initialRetryDelay;
        _maxRetryDelay = maxRetryDelay;
    }

    /// <summary>
    /// Records a new desired power-save mode and starts syncing it when connected.
    /// </summary>
    /// <param name="powerSaveMode">Desired power-save mode.</param>
    public Task UpdateDesiredState(bool powerSaveMode)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            _desiredPowerSaveMode = powerSaveMode;
            _hasDesiredState = true;
            _desiredVersion++;
            // Returns the task of the loop that is running or just started, or the last finished
            // one when nothing needs syncing.
            return EnsureWorkerLocked();
        }
    }

    /// <summary>
    /// Applies a DevCollabService connection state change.
    /// </summary>
    /// <param name="connected">Whether DevCollabService is connected.</param>
    public Task NotifyConnectionStateChanged(bool connected)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            // Repeated notifications with the same value leave the version unchanged, so they do
            // not make in-flight attempts look stale.
            if (_connected != connected)
            {
                _connected = connected;
                _connectionVersion++;
                // Confirmation is tied to this transport lifetime. A late ack after a drop
                // must not suppress a fresh reconciliation on the next official connection.
                if (!connected)
                {
                    _hasAcknowledgedState = false;
                }
            }

            // A reconnect may start a loop. A disconnect never does, because EnsureWorkerLocked
            // bails when not connected.
            return EnsureWorkerLocked();
        }
    }

    /// <summary>
    /// Cancels reconciliation and prevents future actions.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _lifetimeCts.Cancel();
        }

        _lifetimeCts.Dispose();
    }

    private Task EnsureWorkerLocked()
    {
        // Nothing to start when a loop is already running, the link is down, no value was ever
        // requested, or this connection already confirmed the desired value.
        if (_workerRunning || !_connected || !_hasDesiredState
            || (_hasAcknowledgedState && _acknowledgedPowerSaveMode == _desiredPowerSaveMode))
        {
            return _workerTask;
        }

        _workerRunning = true;
        // Runs on the thread pool so the caller's lock is released before the sync delegate is
        // invoked.
        _workerTask = Task.Run(ProcessDesiredStateAsync);
        return _workerTask;
    }

    private async Task ProcessDesiredStateAsync()
    {
        var retryDelay = _initialRetryDelay;

        // State is re-read each pass. When nothing is left to do, TryGetStateToSync clears the
        // running flag under the lock and the loop ends.
        while (TryGetStateToSync(out var powerSaveMode, out var connectionVersion, out var desiredVersion))
        {
            var succeeded = false;
            try
            {
                // Fires on the per-attempt timeout or on disposal, whichever comes first.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
                timeoutCts.CancelAfter(_timeout);
                succeeded = await _syncAsync(powerSaveMode, timeoutCts.Token).ConfigureAwait(false);
                if (!succeeded)
                {
                    LogFailure(
                        $"SmartShare power-save mode sync was rejected: powerSaveMode={powerSaveMode}",
                        null);
                }
            }
            catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
            {
                StopWorker();
                return;
            }
            catch (OperationCanceledException)
            {
                LogFailure($"SmartShare power-save mode sync timed out after {_timeout.TotalMilliseconds:0}ms", null);
            }
            catch (Exception ex)
            {
                LogFailure("SmartShare power-save mode sync failed", ex);
            }

            // Decided under the lock against the versions captured before the attempt.
            switch (CompleteAttempt(powerSaveMode, connectionVersion, desiredVersion, succeeded))
            {
                case AttemptDisposition.Stop:
                    return;

                case AttemptDisposition.ContinueImmediately:
                    // Any progress or change resets the backoff to its first step.
                    retryDelay = _initialRetryDelay;
                    continue;

                case AttemptDisposition.RetryAfterDelay:
                    try
                    {
                        await Task.Delay(retryDelay, _lifetimeCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        StopWorker();
                        return;
                    }

                    retryDelay = GetNextRetryDelay(retryDelay);
                    continue;
            }
        }
    }

    private bool TryGetStateToSync(out bool powerSaveMode, out long connectionVersion, out long desiredVersion)
    {
        lock (_sync)
        {
            if (_disposed || !_connected || !_hasDesiredState
                || (_hasAcknowledgedState && _acknowledgedPowerSaveMode == _desiredPowerSaveMode))
            {
                _workerRunning = false;
                powerSaveMode = false;
                connectionVersion = 0;
                desiredVersion = 0;
                return false;
            }

            powerSaveMode = _desiredPowerSaveMode;
            connectionVersion = _connectionVersion;
            desiredVersion = _desiredVersion;
            return true;
        }
    }

    /// <summary>
    /// Decides the next step of the loop from the attempt's result and whether the connection or
    /// the desired value moved meanwhile.
    /// </summary>
    private AttemptDisposition CompleteAttempt(
        bool powerSaveMode,
        long connectionVersion,
        long desiredVersion,
        bool succeeded)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                _workerRunning = false;
                return AttemptDisposition.Stop;
            }

            var sameConnection = _connected && _connectionVersion == connectionVersion;
            // Continuing at once lets TryGetStateToSync either end the loop or send a value
            // requested during this attempt.
            if (succeeded && sameConnection)
            {
                _acknowledgedPowerSaveMode = powerSaveMode;
                _hasAcknowledgedState = true;
                return AttemptDisposition.ContinueImmediately;
            }

            // The link dropped and came back during the attempt, so any result belongs to the old
            // transport and the value is resent now.
            if (!sameConnection && _connected)
            {
                return AttemptDisposition.ContinueImmediately;
            }

            // The attempt failed, but a newer value arrived meanwhile, so that value is tried
            // without waiting.
            if (sameConnection && _desiredVersion != desiredVersion)
            {
                return AttemptDisposition.ContinueImmediately;
            }

            if (sameConnection)
            {
                // Same connection, same request, failed: back off before retrying.
                return AttemptDisposition.RetryAfterDelay;
            }

            // Now disconnected: the loop ends, and the next connect notification restarts it.
            _workerRunning = false;
            return AttemptDisposition.Stop;
        }
    }

    /// <summary>
    /// With a 1s start and a 5s cap the delays run 1, 2, 4, 5, 5. Comparing against half the cap
    /// before doubling keeps the tick count from overflowing.
    /// </summary>
    private TimeSpan GetNextRetryDelay(TimeSpan currentDelay)
    {
        var doubledTicks = currentDelay.Ticks >= _maxRetryDelay.Ticks / 2
            ? _maxRetryDelay.Ticks
            : currentDelay.Ticks * 2;
        return TimeSpan.FromTicks(Math.Min(doubledTicks, _maxRetryDelay.Ticks));
    }

    /// <summary>
    /// Used on the cancellation paths, which skip TryGetStateToSync and CompleteAttempt and so
    /// would otherwise leave the running flag set.
    /// </summary>
    private void StopWorker()
    {
        lock (_sync)
        {
            _workerRunning = false;
        }
    }

    private void LogFailure(string message, Exception? exception)
    {
        try
        {
            _logFailure(message, exception);
        }
        catch
        {
            // Logging must not affect the reconciled state.
        }
    }

    private enum AttemptDisposition
    {
        Stop,
        ContinueImmediately,
        RetryAfterDelay
    }
}
