/*
 * Keeps the clean home page's state and size in per-user registry values and turns clean service
 * JSON responses into the same state and size pairs. Load reads a raw record, accepts int, long or
 * string forms, and checks the state and value pairing and a one-day age window. If any check
 * fails, it writes and returns a fresh Scanning/-1 entry. Save applies the same pairing rule
 * before writing with the current time.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace RenroRix.Settings;

public sealed record CleanHomePageValue(
    CleanHomePageState State,
    long Value,
    DateTimeOffset UpdatedAtUtc);

public sealed record CleanHomePageRegistryRecord(
    object? State,
    object? Value,
    object? UpdatedAt);

public sealed class CleanHomePageStartupValuePublisher {
    private int _published;

    public bool TryPublish(CleanHomePageValue value, Action<CleanHomePageValue> publish) {
        ArgumentNullException.ThrowIfNull(publish);
        // Exchange sets the flag and returns the old value atomically, so only the first caller
        // runs publish. The flag is set before publish runs, so if publish throws, later calls
        // still return false.
        if (Interlocked.Exchange(ref _published, 1) != 0) {
            return false;
        }
        publish(value);
        return true;
    }
}

internal sealed class CurrentUserCleanHomePageValueRegistry : ICleanHomePageValueRegistry {
    private const string StateValueName = "CleanState";
    private const string ValueValueName = "CleanValue";
    private const string UpdatedAtValueName = "CleanUpdatedAt";
    private readonly CurrentUserHomePageRegistry _registry = new();

    public CleanHomePageRegistryRecord Read() {
        return new CleanHomePageRegistryRecord(
            _registry.Read(StateValueName),
            _registry.Read(ValueValueName),
            _registry.Read(UpdatedAtValueName));
    }

    public void Write(CleanHomePageState state, long value, long updatedAtUnixSeconds) {
        // Negative values are written as a DWord and others as a QWord. The checked cast makes a
        // value below int.MinValue throw OverflowException rather than truncate.
        var valueKind = value < 0
            ? RegistryValueKind.DWord
            : RegistryValueKind.QWord;
        var serializedValue = value < 0
            ? (object)checked((int)value)
            : value;
        _registry.WriteRecord(
            UpdatedAtValueName,
            updatedAtUnixSeconds,
            new HomePageRegistryValue(StateValueName, (int)state, RegistryValueKind.DWord),
            new HomePageRegistryValue(ValueValueName, serializedValue, valueKind));
    }
}

public static class CleanHomePageResponseParser {
    private const int FinishedStage = 1;

    public static bool TryParse(
        CleanHomePageOperation operation,
        string responseJson,
        out CleanHomePageState state,
        out long value) {
        state = default;
        value = 0;
        try {
            using var document = JsonDocument.Parse(responseJson);
            if (!document.RootElement.TryGetProperty("data", out var data)) {
                return false;
            }
            // The "data" property selects the branch. A wrong JSON kind or a number out of range
            // makes GetInt32 or GetInt64 throw, and the filter turns that, and malformed JSON,
            // into false.
            return operation switch {
                CleanHomePageOperation.Scan => TryParseScan(data, out state, out value),
                CleanHomePageOperation.RubbishDetail => TryParseRubbishDetail(data, out state, out value),
                CleanHomePageOperation.Cleanup => TryParseCleanup(data, out state, out value),
                _ => false,
            };
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) {
            return false;
        }
    }

    private static bool TryParseScan(
        JsonElement data,
        out CleanHomePageState state,
        out long value) {
        state = default;
        value = 0;
        // Only scan_stage 1 or 2 counts. A negative cumulative_size still fills the outputs but
        // returns false.
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("scan_stage", out var stage)
            || stage.GetInt32() is not (FinishedStage or 2)
            || !data.TryGetProperty("cumulative_size", out var size)) {
            return false;
        }
        value = size.GetInt64();
        state = CleanHomePageState.ScanEnd;
        return value >= 0;
    }

    private static bool TryParseRubbishDetail(
        JsonElement data,
        out CleanHomePageState state,
        out long value) {
        state = default;
        value = 0;
        if (data.ValueKind != JsonValueKind.Array) {
            return false;
        }

        // Sizes are summed, so [{size:100},{size:250}] gives ScanEnd 350 and an empty array gives
        // 0. One bad item fails the whole array, and overflow past long.MaxValue is caught here.
        try {
            long total = 0;
            foreach (var item in data.EnumerateArray()) {
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("size", out var size)) {
                    return false;
                }
                var itemSize = size.GetInt64();
                if (itemSize < 0) {
                    return false;
                }
                total = checked(total + itemSize);
            }
            state = CleanHomePageState.ScanEnd;
            value = total;
            return true;
        } catch (OverflowException) {
            return false;
        }
    }

    private static bool TryParseCleanup(
        JsonElement data,
        out CleanHomePageState state,
        out long value) {
        state = default;
        value = 0;
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("clean_stage", out var stage)
            || stage.GetInt32() != FinishedStage
            || !data.TryGetProperty("clean_rubbish_size", out var cleanedSize)) {
            return false;
        }
        value = cleanedSize.GetInt64();
        state = CleanHomePageState.CleanupEnd;
        return value >= 0;
    }
}

public sealed class CleanHomePageValueStore : ICleanHomePageValueStore {
    public static readonly TimeSpan ValidityPeriod = TimeSpan.FromDays(1);
    /// <summary>
    /// Returned without writing when the registry fails; its epoch timestamp differs from
    /// SaveDefault's current time.
    /// </summary>
    private static readonly CleanHomePageValue DefaultValue =
        new(CleanHomePageState.Scanning, -1, DateTimeOffset.UnixEpoch);
    private readonly ICleanHomePageValueRegistry _registry;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Action<string>? _logWarning;

    public CleanHomePageValueStore(
        ICleanHomePageValueRegistry? registry = null,
        Func<DateTimeOffset>? utcNow = null,
        Action<string>? logWarning = null) {
        _registry = registry ?? new CurrentUserCleanHomePageValueRegistry();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _logWarning = logWarning;
    }

    public CleanHomePageValue Load() {
        try {
            var record = _registry.Read();
            // A missing part, an undefined state or a mismatch such as ScanEnd with -1 resets the
            // stored entry.
            if (!TryParseState(record.State, out var state)
                || !TryParseInt64(record.Value, out var value)
                || !TryParseInt64(record.UpdatedAt, out var updatedAt)
                || !IsValidValue(state, value)) {
                return SaveDefault();
            }

            DateTimeOffset savedAt;
            try {
                // Seconds outside the supported range are treated as corrupt data.
                savedAt = DateTimeOffset.FromUnixTimeSeconds(updatedAt);
            } catch (ArgumentOutOfRangeException) {
                return SaveDefault();
            }
            // A value saved 25 hours ago is past the one-day period, and a future timestamp gives
            // a negative age; both are reset.
            var age = _utcNow() - savedAt;
            if (age < TimeSpan.Zero || age > ValidityPeriod) {
                return SaveDefault();
            }
            return new CleanHomePageValue(state, value, savedAt);
        } catch (Exception ex) {
            _logWarning?.Invoke($"registry read failed: {ex.Message}");
            return DefaultValue;
        }
    }

    public void Save(CleanHomePageState state, long value) {
        // A mismatched pair such as CleanupEnd with -1 is rejected before anything is written.
        if (!IsValidValue(state, value)) {
            throw new ArgumentOutOfRangeException(nameof(value), "垃圾清理首页状态和值不匹配");
        }

        var now = _utcNow();
        _registry.Write(state, value, now.ToUnixTimeSeconds());
    }

    private CleanHomePageValue SaveDefault() {
        var now = _utcNow();
        var value = new CleanHomePageValue(
            CleanHomePageState.Scanning,
            -1,
            now);
        _registry.Write(value.State, value.Value, now.ToUnixTimeSeconds());
        return value;
    }

    internal static bool TryParseState(object? value, out CleanHomePageState state) {
        state = default;
        // Int, long within int range, or a case-insensitive name are accepted; each must be a
        // defined member, so 99 fails.
        if (value is int intValue && Enum.IsDefined(typeof(CleanHomePageState), intValue)) {
            state = (CleanHomePageState)intValue;
            return true;
        }
        if (value is long longValue
            && longValue is >= int.MinValue and <= int.MaxValue
            && Enum.IsDefined(typeof(CleanHomePageState), (int)longValue)) {
            state = (CleanHomePageState)(int)longValue;
            return true;
        }
        return value is string text
            && Enum.TryParse(text, true, out state)
            && Enum.IsDefined(state);
    }

    /// <summary>
    /// Null or any other type gives false and 0.
    /// </summary>
    internal static bool TryParseInt64(object? value, out long number) {
        if (value is long longValue) {
            number = longValue;
            return true;
        }
        if (value is int intValue) {
            number = intValue;
            return true;
        }
        if (value is string text) {
            return long.TryParse(text, out number);
        }
        number = 0;
        return false;
    }

    internal static bool IsValidValue(CleanHomePageState state, long value) {
        // Scanning allows -1 as its no-result marker; every other state needs a non-negative size.
        return state == CleanHomePageState.Scanning
            ? value >= -1
            : value >= 0;
    }
}
