using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Pinned state of the current account's devices, as last confirmed by a SmartShare
/// pinned-devices snapshot. Stale snapshots (older version, or another account than the
/// one being switched to) are refused.
/// </summary>
internal sealed class PinnedDeviceStateStore
{
    private readonly object _sync = new();
    private readonly HashSet<string> _pinnedIds = new(StringComparer.Ordinal);
    private Func<string, string, bool>? _idsEquivalent;
    private bool _hasSnapshot;
    private bool _accountChangePending;
    private string? _accountId;
    private int _version;
    private long _generation;

    /// <summary>Pinned state of a device; <paramref name="fallback"/> while no snapshot is known.</summary>
    public bool Resolve(string deviceId, bool fallback)
    {
        lock (_sync)
        {
            if (!_hasSnapshot)
            {
                return !_accountChangePending && fallback;
            }

            if (_pinnedIds.Contains(deviceId))
            {
                return true;
            }

            return _idsEquivalent is not null && _pinnedIds.Any(id => _idsEquivalent(id, deviceId));
        }
    }

    public bool TryApply(PinnedDevicesSnapshot snapshot, Func<string, string, bool>? idsEquivalent = null)
    {
        lock (_sync)
        {
            if (_accountChangePending
                && !string.Equals(_accountId, snapshot.CurrentAccountId, StringComparison.Ordinal))
            {
                return false;
            }

            if (_hasSnapshot
                && string.Equals(_accountId, snapshot.CurrentAccountId, StringComparison.Ordinal)
                && snapshot.Version <= _version)
            {
                return false;
            }

            _pinnedIds.Clear();
            foreach (PinnedDeviceSnapshot device in snapshot.CurrentAccountDevices)
            {
                _pinnedIds.Add(device.DeviceId);
            }

            _idsEquivalent = idsEquivalent;
            _accountId = snapshot.CurrentAccountId;
            _version = snapshot.Version;
            _hasSnapshot = true;
            _accountChangePending = false;
            return true;
        }
    }

    public bool IsCurrent(PinnedDevicesSnapshot snapshot)
    {
        lock (_sync)
        {
            return _hasSnapshot
                && string.Equals(_accountId, snapshot.CurrentAccountId, StringComparison.Ordinal)
                && _version == snapshot.Version;
        }
    }

    /// <summary>Forgets the pinned devices and waits for a snapshot of <paramref name="accountId"/>.</summary>
    public long BeginAccountChange(string? accountId)
    {
        lock (_sync)
        {
            _pinnedIds.Clear();
            _hasSnapshot = false;
            _accountChangePending = true;
            _accountId = string.IsNullOrWhiteSpace(accountId) ? null : accountId;
            _version = 0;
            return ++_generation;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _pinnedIds.Clear();
            _idsEquivalent = null;
            _hasSnapshot = false;
            _accountChangePending = false;
            _accountId = null;
            _version = 0;
            _generation++;
        }
    }
}
