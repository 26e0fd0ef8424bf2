/*
 * Serializes Miracast start, switch and stop requests into one pending operation at a time, and
 * keeps a model of the active connection: device id, projection mode and whether one exists. Begin
 * methods create a numbered pending operation, or return null while another is in flight.
 * Callbacks for connected, first picture, failure, cancel and disconnect then settle that
 * operation and update the model, while CompletePendingFailure settles it by generation number
 * instead. Each completion returns a resolution record that tells the caller the settled
 * operation, the resolved device, the mode to show, and whether to reconcile an existing
 * connection or ignore the event. Every public member takes _sync, and members suffixed Locked
 * assume it is already held.
 */
using RenroRix.Services.SmartShare;

namespace RenroRix.Services.Miracast;

internal sealed class MiracastOperationCoordinator
{
    /// <summary>
    /// Guards every field below, so a begin call and a completion callback cannot interleave.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Pre-incremented when an operation is created, so the first generation is 1 and each later
    /// operation gets a larger number.
    /// </summary>
    private long _nextGeneration;
    private string _activeDeviceId = string.Empty;
    private MiracastProjectionMode _currentMode = MiracastProjectionMode.Unknown;
    private bool _hasActiveConnection;
    /// <summary>
    /// At most one operation is in flight; null means idle.
    /// </summary>
    private MiracastPendingOperation? _pending;

    /// <summary>
    /// Returns Switch when an active connection already exists to an equivalent device, keeping its
    /// current mode as PreviousMode so a failed switch can restore it; otherwise returns Start with
    /// PreviousMode Unknown.
    /// </summary>
    internal MiracastPendingOperation? TryBeginStartOrSwitch(
        string deviceId,
        MiracastProjectionMode targetMode,
        bool fallbackConnected,
        MiracastProjectionMode fallbackMode,
        Func<string, string, bool> areEquivalent)
    {
        lock (_sync)
        {
            if (_pending is not null)
            {
                return null;
            }

            // Lets the caller's own view of the connection fill in the model when the coordinator
            // has none, e.g. after a restart while a session is still projecting.
            SeedActiveConnectionLocked(deviceId, fallbackConnected, fallbackMode);
            // After seeding, _activeDeviceId is the requested deviceId itself, so whether this
            // becomes a switch depends on what areEquivalent returns for identical ids.
            var switching = _hasActiveConnection && areEquivalent(_activeDeviceId, deviceId);
            var operation = switching ? MiracastOperation.Switch : MiracastOperation.Start;
            var previousMode = switching ? _currentMode : MiracastProjectionMode.Unknown;
            _pending = new MiracastPendingOperation(
                ++_nextGeneration,
                deviceId,
                operation,
                targetMode,
                previousMode);
            return _pending;
        }
    }

    /// <summary>
    /// Returns null when busy, when nothing is connected, or when an explicit deviceId names a
    /// different device than the active one; a blank deviceId stops whatever is active.
    /// </summary>
    internal MiracastPendingOperation? TryBeginStop(
        string deviceId,
        bool fallbackConnected,
        MiracastProjectionMode fallbackMode,
        Func<string, string, bool> areEquivalent)
    {
        lock (_sync)
        {
            if (_pending is not null)
            {
                return null;
            }

            SeedActiveConnectionLocked(deviceId, fallbackConnected, fallbackMode);
            if (!_hasActiveConnection)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(deviceId) && !areEquivalent(_activeDeviceId, deviceId))
            {
                return null;
            }

            // Prefers the tracked id so the stop targets the connected device even when the caller
            // passed a blank id.
            var resolvedDeviceId = string.IsNullOrWhiteSpace(_activeDeviceId)
                ? deviceId
                : _activeDeviceId;
            _pending = new MiracastPendingOperation(
                ++_nextGeneration,
                resolvedDeviceId,
                MiracastOperation.Stop,
                _currentMode,
                _currentMode);
            return _pending;
        }
    }

    /// <summary>
    /// A blank deviceId matches any pending operation.
    /// </summary>
    internal MiracastPendingOperation? GetPending(
        string deviceId,
        Func<string, string, bool> areEquivalent)
    {
        lock (_sync)
        {
            return MatchesLocked(_pending, deviceId, areEquivalent)
                ? _pending
                : null;
        }
    }

    /// <summary>
    /// Returns empty when there is no connection, even if a stale id is still stored.
    /// </summary>
    internal string GetActiveDeviceId()
    {
        lock (_sync)
        {
            return _hasActiveConnection ? _activeDeviceId : string.Empty;
        }
    }

    /// <summary>
    /// Records a successful connection, even one that was never requested when the callback names
    /// an explicit device and nothing is pending or active.
    /// </summary>
    internal MiracastOperationResolution CompleteConnected(
        string deviceId,
        MiracastProjectionMode callbackMode,
        Func<string, string, bool> areEquivalent)
    {
        lock (_sync)
        {
            var pending = MatchesLocked(_pending, deviceId, areEquivalent) ? _pending : null;
            if (!IsRelatedCallbackLocked(deviceId, pending, areEquivalent, allowUntrackedExplicitDevice: true))
            {
                return IgnoredResolutionLocked(deviceId);
            }

            // A connected event while a stop is pending means the stop did not take effect, so the
            // model is left unchanged and the pending stop stays open.
            if (pending?.Operation == MiracastOperation.Stop)
            {
                return new MiracastOperationResolution(
                    pending,
                    ResolveDeviceIdLocked(deviceId, pending),
                    _currentMode,
                    ReconcileFailedStop: true,
                    Ignored: true);
            }

            var resolvedDeviceId = ResolveDeviceIdLocked(deviceId, pending);
            // The callback's mode wins, then the pending target, then the current mode; e.g.
            // callback Unknown with pending target Extend gives Extend, and if all three are
            // Unknown the mode becomes Clone.
            var resolvedMode = callbackMode != MiracastProjectionMode.Unknown
                ? callbackMode
                : pending?.TargetMode ?? _currentMode;
            if (resolvedMode == MiracastProjectionMode.Unknown)
            {
                resolvedMode = MiracastProjectionMode.Clone;
            }

            _activeDeviceId = resolvedDeviceId;
            _currentMode = resolvedMode;
            // A blank resolved id leaves the model disconnected even though the mode was written.
            _hasActiveConnection = !string.IsNullOrWhiteSpace(resolvedDeviceId);
            if (pending is not null)
            {
                _pending = null;
            }

            return new MiracastOperationResolution(
                pending,
                resolvedDeviceId,
                resolvedMode,
                ReconcileFailedStop: false,
                Ignored: false);
        }
    }

    /// <summary>
    /// Completes only a pending Switch, when the first picture arrives in the new mode; any other
    /// pending operation, or none, returns default and changes nothing.
    /// </summary>
    internal MiracastOperationResolution CompleteFirstPictureSwitch(
        string deviceId,
        Func<string, string, bool> areEquivalent)
    {
        lock (_sync)
        {
            var pending = MatchesLocked(_pending, deviceId, areEquivalent) &&
                          _pending?.Operation == MiracastOperation.Switch
                              ? _pending
                              : null;
            if (pending is null)
            {
                return default;
            }

            var resolvedDeviceId = ResolveDeviceIdLocked(deviceId, pending);
            _activeDeviceId = resolvedDeviceId;
            _currentMode = pending.TargetMode;
            _hasActiveConnection = true;
            _pending = null;
            return new MiracastOperationResolution(
                pending,
                resolvedDeviceId,
                pending.TargetMode);
        }
    }

    /// <summary>
    /// Explicit ids for untracked devices are ignored here, unlike CompleteConnected.
    /// </summary>
    internal MiracastOperationResolution CompleteFailure(
        string deviceId,
        Func<string, string, bool> areEquivalent)
    {
        lock (_sync)
        {
            var pending = MatchesLocked(_pending, deviceId, areEquivalent) ? _pending : null;
            if (!IsRelatedCallbackLocked(deviceId, pending, areEquivalent, allowUntrackedExplicitDevice: false))
            {
                return IgnoredResolutionLocked(deviceId);
            }

            var resolvedDeviceId = ResolveDeviceIdLocked(deviceId, pending);
            // A failed switch or stop, or an unsolicited failure, leaves an existing connection in
            // place; a failed start always drops it.
            var reconcileFailedStop = _hasActiveConnection &&
                                      (pending is null ||
                                       pending.Operation is MiracastOperation.Switch or MiracastOperation.Stop);
            // Example: active in Extend with a pending switch to Clone whose PreviousMode is
            // Extend; failure returns Extend and keeps the connection.
            var currentMode = reconcileFailedStop
                ? (pending?.PreviousMode is { } previousMode &&
                   previousMode != MiracastProjectionMode.Unknown
                    ? pending.PreviousMode
                    : _currentMode)
                : MiracastProjectionMode.Unknown;
            if (pending is not null)
            {
                _pending = null;
            }

            if (!reconcileFailedStop)
            {
                ClearActiveConnectionLocked();
            }

            return new MiracastOperationResolution(
                pending,
                resolvedDeviceId,
                currentMode,
                reconcileFailedStop);
        }
    }

    /// <summary>
    /// Unlike a failure, a cancel with no matching pending operation is always ignored.
    /// </summary>
    internal MiracastOperationResolution CompleteCanceled(
        string deviceId,
        Func<string, string, bool> areEquivalent)
    {
        lock (_sync)
        {
            var pending = MatchesLocked(_pending, deviceId, areEquivalent) ? _pending : null;
            if (pending is null)
            {
                return IgnoredResolutionLocked(deviceId);
            }

            var resolvedDeviceId = ResolveDeviceIdLocked(deviceId, pending);
            _pending = null;
            var reconcileFailedStop = pending.Operation is MiracastOperation.Switch or MiracastOperation.Stop &&
                                      _hasActiveConnection;
            // PreviousMode is used as-is here, so a cancelled switch recorded with Unknown reports
            // Unknown.
            var currentMode = reconcileFailedStop ? pending.PreviousMode : MiracastProjectionMode.Unknown;
            if (!reconcileFailedStop)
            {
                ClearActiveConnectionLocked();
            }

            return new MiracastOperationResolution(
                pending,
                resolvedDeviceId,
                currentMode,
                reconcileFailedStop);
        }
    }

    /// <summary>
    /// A disconnect can match the pending operation, the active device, or both, and clears the
    /// active model only when the active device is involved.
    /// </summary>
    internal MiracastOperationResolution CompleteDisconnected(
        string deviceId,
        Func<string, string, bool> areEquivalent)
    {
        lock (_sync)
        {
            // The blank check comes first because MatchesLocked treats a blank id as matching
            // anything.
            var matchedPending = !string.IsNullOrWhiteSpace(deviceId) && MatchesLocked(_pending, deviceId, areEquivalent)
                ? _pending
                : null;
            var activeMatched = _hasActiveConnection &&
                                !string.IsNullOrWhiteSpace(deviceId) &&
                                (string.Equals(_activeDeviceId, deviceId, StringComparison.OrdinalIgnoreCase) ||
                                 areEquivalent(_activeDeviceId, deviceId));
            if (matchedPending is null && !activeMatched)
            {
                // A disconnect without an id is accepted only as the completion of a pending stop.
                if (string.IsNullOrWhiteSpace(deviceId) &&
                    _pending?.Operation == MiracastOperation.Stop)
                {
                    matchedPending = _pending;
                }
                else
                {
                    return IgnoredResolutionLocked(deviceId);
                }
            }

            var resolvedDeviceId = ResolveDeviceIdLocked(deviceId, matchedPending);
            // Covers a blank-id disconnect that completes a pending stop for the device that is
            // currently active.
            var pendingMatchesActive = matchedPending is not null &&
                                       _hasActiveConnection &&
                                       (string.Equals(_activeDeviceId, matchedPending.DeviceId, StringComparison.OrdinalIgnoreCase) ||
                                        areEquivalent(_activeDeviceId, matchedPending.DeviceId));
            var reconcileActiveDevice = activeMatched || pendingMatchesActive;
            var currentMode = _currentMode;
            if (matchedPending is not null)
            {
                _pending = null;
            }

            if (reconcileActiveDevice)
            {
                ClearActiveConnectionLocked();
            }

            return new MiracastOperationResolution(
                matchedPending,
                resolvedDeviceId,
                reconcileActiveDevice
                    ? MiracastProjectionMode.Unknown
                    : currentMode,
                !reconcileActiveDevice && _hasActiveConnection);
        }
    }

    /// <summary>
    /// Settles the pending operation only if its generation still matches, so a late call for an
    /// older operation cannot clear a newer one.
    /// </summary>
    internal MiracastOperationResolution CompletePendingFailure(long generation)
    {
        lock (_sync)
        {
            var pending = _pending;
            if (pending is null || pending.Generation != generation)
            {
                return default;
            }

            _pending = null;
            var reconcileFailedStop = pending.Operation is MiracastOperation.Switch or MiracastOperation.Stop &&
                                      _hasActiveConnection;
            var currentMode = reconcileFailedStop ? pending.PreviousMode : MiracastProjectionMode.Unknown;
            if (!reconcileFailedStop)
            {
                ClearActiveConnectionLocked();
            }

            return new MiracastOperationResolution(
                pending,
                pending.DeviceId,
                currentMode,
                reconcileFailedStop);
        }
    }

    /// <summary>
    /// Moves tracking to a new id for the same device; the record copy keeps the generation, so a
    /// later CompletePendingFailure still matches.
    /// </summary>
    internal void UpdateDeviceIdentity(
        string oldDeviceId,
        string newDeviceId,
        Func<string, string, bool> areEquivalent)
    {
        lock (_sync)
        {
            if (_hasActiveConnection && areEquivalent(_activeDeviceId, oldDeviceId))
            {
                _activeDeviceId = newDeviceId;
            }

            if (_pending is not null && areEquivalent(_pending.DeviceId, oldDeviceId))
            {
                _pending = _pending with { DeviceId = newDeviceId };
            }
        }
    }

    /// <summary>
    /// Drops both the pending operation and the active model, but _nextGeneration keeps counting so
    /// old generations stay stale.
    /// </summary>
    internal void Reset()
    {
        lock (_sync)
        {
            _pending = null;
            ClearActiveConnectionLocked();
        }
    }

    /// <summary>
    /// Only fills in the model when it is empty and the caller reports a live connection; it never
    /// overrides existing tracked state.
    /// </summary>
    private void SeedActiveConnectionLocked(
        string deviceId,
        bool fallbackConnected,
        MiracastProjectionMode fallbackMode)
    {
        if (_hasActiveConnection ||
            !fallbackConnected)
        {
            return;
        }

        _activeDeviceId = deviceId;
        _currentMode = fallbackMode;
        _hasActiveConnection = true;
    }

    /// <summary>
    /// Falls back from the explicit id to the pending operation's id, then to the active id, which
    /// may be empty.
    /// </summary>
    private string ResolveDeviceIdLocked(string deviceId, MiracastPendingOperation? pending)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            return deviceId;
        }

        return pending is not null ? pending.DeviceId : _activeDeviceId;
    }

    private static bool MatchesLocked(
        MiracastPendingOperation? pending,
        string deviceId,
        Func<string, string, bool> areEquivalent)
    {
        // Tries exact case-insensitive equality before the delegate, so the delegate is only
        // called when the ids differ.
        return pending is not null &&
               (string.IsNullOrWhiteSpace(deviceId) ||
                string.Equals(pending.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) ||
                areEquivalent(pending.DeviceId, deviceId));
    }

    /// <summary>
    /// Decides whether a callback concerns this coordinator when it did not match the pending
    /// operation.
    /// </summary>
    private bool IsRelatedCallbackLocked(
        string deviceId,
        MiracastPendingOperation? pending,
        Func<string, string, bool> areEquivalent,
        bool allowUntrackedExplicitDevice)
    {
        if (pending is not null)
        {
            return true;
        }

        // Another device's operation is in flight, so a callback that did not match it is treated
        // as unrelated.
        if (_pending is not null)
        {
            return false;
        }

        if (_hasActiveConnection)
        {
            return string.IsNullOrWhiteSpace(deviceId) ||
                   string.Equals(_activeDeviceId, deviceId, StringComparison.OrdinalIgnoreCase) ||
                   areEquivalent(_activeDeviceId, deviceId);
        }

        // With nothing tracked, only callers that allow it accept an explicit device id.
        return allowUntrackedExplicitDevice && !string.IsNullOrWhiteSpace(deviceId);
    }

    /// <summary>
    /// Reports the unchanged model so the caller can reconcile its display without any state change
    /// here.
    /// </summary>
    private MiracastOperationResolution IgnoredResolutionLocked(string deviceId)
    {
        return new MiracastOperationResolution(
            Pending: null,
            string.IsNullOrWhiteSpace(deviceId) ? _activeDeviceId : deviceId,
            _currentMode,
            ReconcileFailedStop: _hasActiveConnection,
            Ignored: true);
    }

    private void ClearActiveConnectionLocked()
    {
        _activeDeviceId = string.Empty;
        _currentMode = MiracastProjectionMode.Unknown;
        _hasActiveConnection = false;
    }
}
