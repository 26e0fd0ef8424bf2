/*
 * Keeps the driver home page's state and issue count in per-user registry values, with the same
 * load, check, expire and reset flow as the clean store. Here only int state, int or long values,
 * and -1 for Scanning and ScanFail are accepted. Values are stored as 32-bit DWords. The scan
 * accumulator turns a stream of per-device progress reports into a Scanning or ScanEnd pair with a
 * deduplicated issue count.
 */
using Microsoft.Win32;

namespace RenroRix.Settings;

public sealed record DriverHomePageValue(
    DriverHomePageState State,
    long Value,
    DateTimeOffset UpdatedAtUtc);

public sealed record DriverHomePageRegistryRecord(
    object? State,
    object? Value,
    object? UpdatedAt);

public sealed class DriverHomePageStartupValuePublisher {
    private int _published;

    public bool TryPublish(DriverHomePageValue value, Action<DriverHomePageValue> publish) {
        ArgumentNullException.ThrowIfNull(publish);
        // Only the first caller across threads runs publish; the flag stays set even if publish
        // throws.
        if (Interlocked.Exchange(ref _published, 1) != 0) {
            return false;
        }
        publish(value);
        return true;
    }
}

internal sealed class CurrentUserDriverHomePageValueRegistry : IDriverHomePageValueRegistry {
    private const string StateValueName = "DriverState";
    private const string ValueValueName = "DriverValue";
    private const string UpdatedAtValueName = "DriverUpdatedAt";
    private readonly CurrentUserHomePageRegistry _registry = new();

    public DriverHomePageRegistryRecord Read() {
        return new DriverHomePageRegistryRecord(
            _registry.Read(StateValueName),
            _registry.Read(ValueValueName),
            _registry.Read(UpdatedAtValueName));
    }

    public void Write(DriverHomePageState state, long value, long updatedAtUnixSeconds) {
        // Both entries are DWords, so a value outside the int range is refused before any write.
        if (value is < int.MinValue or > int.MaxValue) {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        _registry.WriteRecord(
            UpdatedAtValueName,
            updatedAtUnixSeconds,
            new HomePageRegistryValue(StateValueName, (int)state, RegistryValueKind.DWord),
            new HomePageRegistryValue(ValueValueName, (int)value, RegistryValueKind.DWord));
    }
}

public sealed class DriverHomePageValueStore : IDriverHomePageValueStore {
    public static readonly TimeSpan ValidityPeriod = TimeSpan.FromHours(24);
    private static readonly DriverHomePageValue DefaultValue =
        new(DriverHomePageState.Scanning, -1, DateTimeOffset.UnixEpoch);
    private readonly IDriverHomePageValueRegistry _registry;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Action<string>? _logWarning;

    public DriverHomePageValueStore(
        IDriverHomePageValueRegistry? registry = null,
        Func<DateTimeOffset>? utcNow = null,
        Action<string>? logWarning = null) {
        _registry = registry ?? new CurrentUserDriverHomePageValueRegistry();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _logWarning = logWarning;
    }

    public DriverHomePageValue Load() {
        try {
            var record = _registry.Read();
            // String forms are not accepted here, so a string-typed entry resets to Scanning/-1.
            if (!TryParseState(record.State, out var state)
                || !TryParseInt64(record.Value, out var value)
                || !TryParseInt64(record.UpdatedAt, out var updatedAt)
                || !IsValidValue(state, value)) {
                return SaveDefault();
            }

            DateTimeOffset savedAt;
            try {
                // Out-of-range seconds are reset like corrupt data; the age window is 24 hours.
                savedAt = DateTimeOffset.FromUnixTimeSeconds(updatedAt);
            } catch (ArgumentOutOfRangeException) {
                return SaveDefault();
            }
            var age = _utcNow() - savedAt;
            if (age < TimeSpan.Zero || age > ValidityPeriod) {
                return SaveDefault();
            }
            return new DriverHomePageValue(state, value, savedAt);
        } catch (Exception ex) {
            _logWarning?.Invoke($"registry read failed: {ex.Message}");
            // The fallback is returned without being written back.
            return DefaultValue;
        }
    }

    public void Save(DriverHomePageState state, long value) {
        // For example, ScanFail with 0 or ScanEnd with -1 throws.
        if (!IsValidValue(state, value)) {
            throw new ArgumentOutOfRangeException(nameof(value), "驱动管理首页状态和值不匹配");
        }
        _registry.Write(state, value, _utcNow().ToUnixTimeSeconds());
    }

    private DriverHomePageValue SaveDefault() {
        var now = _utcNow();
        var value = new DriverHomePageValue(DriverHomePageState.Scanning, -1, now);
        _registry.Write(value.State, value.Value, now.ToUnixTimeSeconds());
        return value;
    }

    internal static bool TryParseState(object? value, out DriverHomePageState state) {
        state = default;
        if (value is not int intValue
            || !Enum.IsDefined(typeof(DriverHomePageState), intValue)) {
            return false;
        }
        state = (DriverHomePageState)intValue;
        return true;
    }

    internal static bool TryParseInt64(object? value, out long number) {
        if (value is long longValue) {
            number = longValue;
            return true;
        }
        if (value is int intValue) {
            number = intValue;
            return true;
        }
        number = 0;
        return false;
    }

    internal static bool IsValidValue(DriverHomePageState state, long value) {
        // Scanning and ScanFail carry no count and need exactly -1; other states need 0 or more.
        return state is DriverHomePageState.Scanning or DriverHomePageState.ScanFail
            ? value == -1
            : value >= 0;
    }
}

/// <summary>
/// All members lock _sync. _active marks a running scan and _completed means the count is final
/// until Begin resets it.
/// </summary>
public sealed class DriverHomePageScanAccumulator {
    private readonly object _sync = new();
    private readonly HashSet<string> _issueHardwareIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _anonymousIssueItems = new(StringComparer.Ordinal);
    private bool _active;
    private bool _completed;

    public bool Observe(
        string hardwareId,
        long progress,
        string status,
        bool isIssue,
        out DriverHomePageState state,
        out long value) {
        lock (_sync) {
            state = default;
            value = 0;
            if (_completed) {
                return false;
            }
            // Observe starts a scan even without Begin.
            _active = true;
            // Issues are counted once per hardware id; an item without one is keyed by progress
            // and status. An item with both blank is not counted. Ids A, A and B plus one
            // anonymous item give 3.
            if (isIssue) {
                if (!string.IsNullOrWhiteSpace(hardwareId)) {
                    _issueHardwareIds.Add(hardwareId);
                } else if (!string.IsNullOrWhiteSpace(status)) {
                    _anonymousIssueItems.Add($"{progress}:{status}");
                }
            }
            // The first report at progress 100 or more finalizes the count, and later reports
            // return false.
            if (progress < 100) {
                state = DriverHomePageState.Scanning;
                value = -1;
            } else {
                state = DriverHomePageState.ScanEnd;
                value = _issueHardwareIds.Count + _anonymousIssueItems.Count;
                _active = false;
                _completed = true;
            }
            return true;
        }
    }

    public bool TryComplete(out long issueCount) {
        lock (_sync) {
            issueCount = _issueHardwareIds.Count + _anonymousIssueItems.Count;
            // Returns false if no scan has started. It still reports true and the count when the
            // scan is already complete.
            if (!_active && !_completed) {
                return false;
            }
            _active = false;
            _completed = true;
            return true;
        }
    }

    public bool Begin() {
        lock (_sync) {
            // A running scan cannot be restarted. Otherwise the previous issues are cleared.
            if (_active) {
                return false;
            }
            _issueHardwareIds.Clear();
            _anonymousIssueItems.Clear();
            _active = true;
            _completed = false;
            return true;
        }
    }
}
