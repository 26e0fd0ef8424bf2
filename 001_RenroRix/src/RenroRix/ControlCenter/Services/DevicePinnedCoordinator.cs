/*
 * Pins or unpins one device through a remote setter while keeping no more than four devices
 * pinned. ExecuteAsync runs one request at a time under a semaphore. It reads the caller's ordered
 * pinned list and, when a pin would pass the limit, picks the leading other devices to unpin. It
 * pushes optimistic states to the caller, then runs either a single update or a replacement
 * sequence. Setter calls go through InvokeSetPinnedAsync and refreshes through
 * TryRefreshDevicesAsync, which turn exceptions into values. Setter and refresh failures therefore
 * lead to rollback calls, a device refresh when rollback fails, and a result record rather than a
 * thrown exception.
 */
namespace RenroRix.ControlCenter.Services;

internal sealed class DevicePinnedCoordinator
{
    internal const int MaxPinnedDeviceCount = 4;

    /// <summary>
    /// Called as (device id, pinned, refresh after success) and returns whether the change was
    /// accepted. A false return is treated as a decline that changed nothing, and a thrown
    /// exception as an unknown remote outcome.
    /// </summary>
    private readonly Func<string, bool, bool, Task<bool>> _setPinnedAsync;

    private readonly Func<Task> _refreshDevicesAsync;

    /// <summary>
    /// Allows one ExecuteAsync at a time, so an overlapping operation cannot change the pinned list
    /// read at the start before this operation's updates finish.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);

    public DevicePinnedCoordinator(
        Func<string, bool, bool, Task<bool>> setPinnedAsync,
        Func<Task> refreshDevicesAsync)
    {
        ArgumentNullException.ThrowIfNull(setPinnedAsync);
        ArgumentNullException.ThrowIfNull(refreshDevicesAsync);

        _setPinnedAsync = setPinnedAsync;
        _refreshDevicesAsync = refreshDevicesAsync;
    }

    public async Task<DevicePinnedOperationResult> ExecuteAsync(
        string targetDeviceId,
        bool desiredPinned,
        Func<IReadOnlyList<string>> getOrderedPinnedDeviceIds,
        Action<IReadOnlyDictionary<string, bool>> applyStates)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDeviceId);
        ArgumentNullException.ThrowIfNull(getOrderedPinnedDeviceIds);
        ArgumentNullException.ThrowIfNull(applyStates);

        await _operationGate.WaitAsync();
        try
        {
            // The snapshot is taken inside the gate; its order decides which devices
            // SelectDevicesToReplace drops first.
            var currentPinnedIds = getOrderedPinnedDeviceIds();
            var currentTargetPinned = currentPinnedIds.Any(id =>
                string.Equals(id, targetDeviceId, StringComparison.Ordinal));
            // Unpinning never displaces other devices, so only a pin request can produce
            // replacements.
            var replacedDeviceIds = desiredPinned
                ? SelectDevicesToReplace(targetDeviceId, currentPinnedIds, MaxPinnedDeviceCount)
                : [];

            // The caller sees the expected end state before any remote call; the failure paths
            // below reapply original states locally or fall back to a device refresh.
            ApplyOptimisticStates(
                targetDeviceId,
                desiredPinned,
                replacedDeviceIds,
                applyStates);

            return replacedDeviceIds.Count == 0
                ? await ExecuteSingleAsync(
                    targetDeviceId,
                    desiredPinned,
                    currentTargetPinned,
                    applyStates)
                : await ExecuteReplacementAsync(
                    targetDeviceId,
                    replacedDeviceIds,
                    currentTargetPinned,
                    applyStates);
        }
        finally
        {
            // Released in the finally so a throwing callback or caller delegate cannot leave the
            // gate held.
            _operationGate.Release();
        }
    }

    internal static IReadOnlyList<string> SelectDevicesToReplace(
        string targetDeviceId,
        IReadOnlyList<string> orderedPinnedDeviceIds,
        int maximumPinnedDeviceCount = MaxPinnedDeviceCount)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDeviceId);
        ArgumentNullException.ThrowIfNull(orderedPinnedDeviceIds);
        if (maximumPinnedDeviceCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumPinnedDeviceCount));
        }

        // Blank ids, the target itself and repeated ids are dropped, so they neither count toward
        // the limit nor get unpinned.
        var otherPinnedDeviceIds = orderedPinnedDeviceIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Where(id => !string.Equals(id, targetDeviceId, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // The +1 leaves room for the target. With a limit of 4, five other pinned ids give 5 - 4 +
        // 1 = 2 removals, and three others give 0. If the target is already one of four pinned
        // ids, the other three also give 0.
        var removalCount = Math.Max(
            0,
            otherPinnedDeviceIds.Count - maximumPinnedDeviceCount + 1);

        // Removals come from the front of the caller's ordered list.
        return [.. otherPinnedDeviceIds.Take(removalCount)];
    }

    private async Task<DevicePinnedOperationResult> ExecuteSingleAsync(
        string targetDeviceId,
        bool desiredPinned,
        bool originalTargetPinned,
        Action<IReadOnlyDictionary<string, bool>> applyStates)
    {
        // This one call is the whole operation, so it asks the setter to refresh after success.
        var targetUpdate = await InvokeSetPinnedAsync(
            targetDeviceId,
            desiredPinned,
            refreshAfterSuccess: true);

        if (targetUpdate.Accepted)
        {
            return CreateSuccess(targetDeviceId, desiredPinned, []);
        }

        // A plain decline means the remote state never changed. Only the local optimistic state is
        // reverted, and the rollback counts as successful without a remote call.
        if (targetUpdate.Error is null)
        {
            applyStates(new Dictionary<string, bool>(StringComparer.Ordinal)
            {
                [targetDeviceId] = originalTargetPinned,
            });
            return CreateFailure(
                targetDeviceId,
                desiredPinned,
                [],
                DevicePinnedFailureStage.TargetUpdate,
                rollbackSucceeded: true,
                targetUpdate.Error,
                rollbackError: null,
                refreshError: null);
        }

        var rollbackSucceeded = false;
        Exception? rollbackError = null;
        Exception? refreshError = null;

        // An exception leaves the remote state unknown, so the original value is written back
        // remotely.
        var rollback = await InvokeSetPinnedAsync(
            targetDeviceId,
            originalTargetPinned,
            refreshAfterSuccess: true);
        rollbackSucceeded = rollback.Accepted;
        rollbackError = rollback.Error;

        // If the rollback was declined or threw, a full refresh is tried to resynchronise.
        if (!rollbackSucceeded)
        {
            refreshError = await TryRefreshDevicesAsync();
        }

        // The local state is reverted when the rollback worked or when the refresh also failed;
        // after a successful refresh applyStates is not called again.
        if (rollbackSucceeded || refreshError is not null)
        {
            applyStates(new Dictionary<string, bool>(StringComparer.Ordinal)
            {
                [targetDeviceId] = originalTargetPinned,
            });
        }

        return CreateFailure(
            targetDeviceId,
            desiredPinned,
            [],
            DevicePinnedFailureStage.TargetUpdate,
            rollbackSucceeded,
            targetUpdate.Error,
            rollbackError,
            refreshError);
    }

    private async Task<DevicePinnedOperationResult> ExecuteReplacementAsync(
        string targetDeviceId,
        IReadOnlyList<string> replacedDeviceIds,
        bool originalTargetPinned,
        Action<IReadOnlyDictionary<string, bool>> applyStates)
    {
        // Tracks devices whose unpin may have taken effect, so a failure restores exactly those.
        var removedDeviceIds = new List<string>(replacedDeviceIds.Count);

        foreach (var replacedDeviceId in replacedDeviceIds)
        {
            // Unpins run one at a time in list order, with refresh suppressed until the final
            // target update.
            var removal = await InvokeSetPinnedAsync(
                replacedDeviceId,
                pinned: false,
                refreshAfterSuccess: false);

            if (!removal.Accepted)
            {
                // A removal that threw may still have applied remotely, so that device is restored
                // as well; a declined one is not.
                if (removal.Error is not null)
                {
                    removedDeviceIds.Add(replacedDeviceId);
                }

                var removalRollback = await RestoreDevicesAsync(removedDeviceIds);
                var removalRefreshError = removalRollback.Succeeded
                    ? null
                    : await TryRefreshDevicesAsync();

                // Original states are reapplied for the target and every replaced device,
                // including those never attempted, which still show their optimistic unpinned
                // value.
                if (removalRollback.Succeeded)
                {
                    ApplyOriginalReplacementStates(
                        targetDeviceId,
                        replacedDeviceIds,
                        originalTargetPinned,
                        applyStates);
                }

                // The target was never sent, so Error is the removal's exception, or null when the
                // removal was only declined.
                return new DevicePinnedOperationResult(
                    Succeeded: false,
                    targetDeviceId,
                    DesiredPinned: true,
                    replacedDeviceIds,
                    DevicePinnedFailureStage.ReplacementRemoval,
                    removalRollback.Succeeded,
                    removal.Error,
                    removalRollback.Error,
                    removalRefreshError);
            }

            removedDeviceIds.Add(replacedDeviceId);
        }

        // Only this final call asks the setter to refresh after success.
        var targetUpdate = await InvokeSetPinnedAsync(
            targetDeviceId,
            pinned: true,
            refreshAfterSuccess: true);

        if (targetUpdate.Accepted)
        {
            return CreateSuccess(targetDeviceId, true, replacedDeviceIds);
        }

        // A declined target pin needs no cleanup and counts as accepted; a target pin that threw
        // is undone by unpinning the target.
        var targetCleanup = targetUpdate.Error is null
            ? RpcOutcome.AcceptedOutcome
            : await InvokeSetPinnedAsync(
                targetDeviceId,
                pinned: false,
                refreshAfterSuccess: false);

        // Every replaced device was unpinned successfully on this path, so all are re-pinned even
        // if the target cleanup failed.
        var restoration = await RestoreDevicesAsync(replacedDeviceIds);
        var rollbackSucceeded = targetCleanup.Accepted && restoration.Succeeded;
        // The cleanup's error takes precedence over the restoration's first error when both exist.
        var rollbackError = targetCleanup.Error ?? restoration.Error;
        var refreshError = rollbackSucceeded
            ? null
            : await TryRefreshDevicesAsync();

        if (rollbackSucceeded)
        {
            ApplyOriginalReplacementStates(
                targetDeviceId,
                replacedDeviceIds,
                originalTargetPinned,
                applyStates);
        }

        return CreateFailure(
            targetDeviceId,
            true,
            replacedDeviceIds,
            DevicePinnedFailureStage.TargetUpdate,
            rollbackSucceeded,
            targetUpdate.Error,
            rollbackError,
            refreshError);
    }

    private async Task<RollbackOutcome> RestoreDevicesAsync(
        IReadOnlyList<string> deviceIds)
    {
        // No removals happened, so nothing needs restoring and the rollback counts as successful.
        if (deviceIds.Count == 0)
        {
            return RollbackOutcome.Success;
        }

        var succeeded = true;
        Exception? firstError = null;

        // Failures do not stop the loop. Only the last call passes refreshAfterSuccess, so
        // restoring three ids asks for at most one refresh.
        for (var index = 0; index < deviceIds.Count; index++)
        {
            var outcome = await InvokeSetPinnedAsync(
                deviceIds[index],
                pinned: true,
                refreshAfterSuccess: index == deviceIds.Count - 1);

            if (!outcome.Accepted)
            {
                succeeded = false;
                // Keeps the first exception; a decline fails the result without setting an error,
                // so Error can be null on failure.
                firstError ??= outcome.Error;
            }
        }

        return new RollbackOutcome(succeeded, firstError);
    }

    private async Task<RpcOutcome> InvokeSetPinnedAsync(
        string deviceId,
        bool pinned,
        bool refreshAfterSuccess)
    {
        // Any exception from the setter becomes Accepted false with the error attached, while a
        // false return gives a null error; callers use that difference to tell a decline from an
        // unknown outcome.
        try
        {
            var accepted = await _setPinnedAsync(
                deviceId,
                pinned,
                refreshAfterSuccess);

            return new RpcOutcome(accepted, Error: null);
        }
        catch (Exception error)
        {
            return new RpcOutcome(Accepted: false, error);
        }
    }

    /// <summary>
    /// Returns the refresh exception instead of throwing, or null on success.
    /// </summary>
    private async Task<Exception?> TryRefreshDevicesAsync()
    {
        try
        {
            await _refreshDevicesAsync();
            return null;
        }
        catch (Exception error)
        {
            return error;
        }
    }

    /// <summary>
    /// Replaced devices are shown unpinned and the target gets its requested value, all in one
    /// applyStates call.
    /// </summary>
    private static void ApplyOptimisticStates(
        string targetDeviceId,
        bool desiredPinned,
        IReadOnlyList<string> replacedDeviceIds,
        Action<IReadOnlyDictionary<string, bool>> applyStates)
    {
        var states = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var replacedDeviceId in replacedDeviceIds)
        {
            states[replacedDeviceId] = false;
        }

        states[targetDeviceId] = desiredPinned;
        applyStates(states);
    }

    /// <summary>
    /// Restores the pre-operation view in one call: the target's original value and every replaced
    /// device pinned again.
    /// </summary>
    private static void ApplyOriginalReplacementStates(
        string targetDeviceId,
        IReadOnlyList<string> replacedDeviceIds,
        bool originalTargetPinned,
        Action<IReadOnlyDictionary<string, bool>> applyStates)
    {
        var states = new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            [targetDeviceId] = originalTargetPinned,
        };

        foreach (var replacedDeviceId in replacedDeviceIds)
        {
            states[replacedDeviceId] = true;
        }

        applyStates(states);
    }

    private static DevicePinnedOperationResult CreateSuccess(
        string targetDeviceId,
        bool desiredPinned,
        IReadOnlyList<string> replacedDeviceIds)
    {
        // RollbackSucceeded is true because nothing needed undoing.
        return new DevicePinnedOperationResult(
            Succeeded: true,
            targetDeviceId,
            desiredPinned,
            replacedDeviceIds,
            DevicePinnedFailureStage.None,
            RollbackSucceeded: true,
            Error: null,
            RollbackError: null,
            RefreshError: null);
    }

    private static DevicePinnedOperationResult CreateFailure(
        string targetDeviceId,
        bool desiredPinned,
        IReadOnlyList<string> replacedDeviceIds,
        DevicePinnedFailureStage failureStage,
        bool rollbackSucceeded,
        Exception? error,
        Exception? rollbackError,
        Exception? refreshError)
    {
        return new DevicePinnedOperationResult(
            Succeeded: false,
            targetDeviceId,
            desiredPinned,
            replacedDeviceIds,
            failureStage,
            rollbackSucceeded,
            error,
            rollbackError,
            refreshError);
    }

    /// <summary>
    /// Accepted false with a null Error marks a decline; with an Error it marks a call that threw.
    /// AcceptedOutcome stands in for a target cleanup that was not needed.
    /// </summary>
    private readonly record struct RpcOutcome(bool Accepted, Exception? Error)
    {
        public static RpcOutcome AcceptedOutcome { get; } = new(Accepted: true, null);
    }

    /// <summary>
    /// Error holds the first exception from a restore loop and may be null even when Succeeded is
    /// false.
    /// </summary>
    private readonly record struct RollbackOutcome(bool Succeeded, Exception? Error)
    {
        public static RollbackOutcome Success { get; } = new(Succeeded: true, null);
    }
}
