/*
 * Runs a disk-space reminder check at most once for each coordinator instance. It first awaits a
 * callback-registration step, then calls the check up to the configured number of attempts,
 * waiting between failed attempts, and returns true on the first success. Every caller of
 * RunOnceAsync shares the same task and its outcome, including a faulted or cancelled one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenroRix.Services;

internal sealed class AutoRunDiskSpaceReminderCoordinator
{
    private readonly Func<CancellationToken, Task> _waitForCallbackRegistration;
    private readonly Func<CancellationToken, Task<bool>> _requestReminderCheck;
    private readonly TimeSpan _retryDelay;
    private readonly int _maxAttempts;
    private readonly object _sync = new();
    /// <summary>
    /// This task is set once under _sync and never cleared.
    /// </summary>
    private Task<bool>? _runTask;

    public AutoRunDiskSpaceReminderCoordinator(
        Func<CancellationToken, Task> waitForCallbackRegistration,
        Func<CancellationToken, Task<bool>> requestReminderCheck,
        TimeSpan? retryDelay = null,
        int maxAttempts = 3)
    {
        // A value below 1 would mean the check is never called.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAttempts, 1);
        _waitForCallbackRegistration = waitForCallbackRegistration;
        _requestReminderCheck = requestReminderCheck;
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(1);
        _maxAttempts = maxAttempts;
    }

    public Task<bool> RunOnceAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Only the first caller's token governs the run. Tokens passed by later callers are
            // ignored.
            return _runTask ?? (_runTask = RunAsync(cancellationToken));
        }
    }

    private async Task<bool> RunAsync(CancellationToken cancellationToken)
    {
        // No check starts until registration completes. Any exception it throws ends up in the
        // cached task.
        await _waitForCallbackRegistration(cancellationToken).ConfigureAwait(false);

        for (var attempt = 1; attempt <= _maxAttempts; attempt++)
        {
            if (await _requestReminderCheck(cancellationToken).ConfigureAwait(false))
            {
                return true;
            }

            // There is no delay after the last attempt. With 3 attempts and the default delay, a
            // run of failures makes 3 checks and waits about 2 seconds in total before returning
            // false.
            if (attempt < _maxAttempts)
            {
                // If cancellation happens during the delay, the run throws instead of returning
                // false.
                await Task.Delay(_retryDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        return false;
    }
}
