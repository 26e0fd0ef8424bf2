/*
 * Keeps the home-page acceleration snapshot (a state, two counts and an update time) in the
 * current user's registry. AccHomePageValueStore validates values before writing them. On load, it
 * falls back to a Scanning snapshot with counts of -1 and writes that fallback back whenever the
 * stored record is incomplete, unparsable, inconsistent, dated in the future or older than
 * ValidityPeriod. CurrentUserAccHomePageValueRegistry maps the snapshot to four named values
 * through CurrentUserHomePageRegistry. AccHomePageStartupValuePublisher lets a snapshot be
 * published one time only.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace RenroRix.Settings;

public sealed record AccHomePageValue(AccHomePageState State, long Num, long Value, DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Raw registry values as read: each is null when its value is absent, and its runtime type depends
/// on how the value was stored.
/// </summary>
public sealed record AccHomePageRegistryRecord(object? State, object? Num, object? Value, object? UpdatedAt);

/// <summary>
/// Publishes the startup snapshot at most once.
/// </summary>
public sealed class AccHomePageStartupValuePublisher
{
    /// <summary>
    /// 0 until the first TryPublish, then set to 1 atomically.
    /// </summary>
    private int _published;

    public bool TryPublish(AccHomePageValue value, Action<AccHomePageValue> publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        // Exchange returns the previous value, so among concurrent callers only the first sees 0
        // and runs publish. Later calls return false without calling it, though the null check
        // above still throws for them.
        if (Interlocked.Exchange(ref _published, 1) != 0)
        {
            return false;
        }

        publish(value);
        return true;
    }
}

internal sealed class CurrentUserAccHomePageValueRegistry : IAccHomePageValueRegistry
{
    private readonly CurrentUserHomePageRegistry _registry = new();
    private const string StateValueName = "AccState";
    private const string NumValueName = "AccNum";
    private const string ValueValueName = "AccValue";
    private const string UpdatedAtValueName = "AccUpdatedAt";

    public AccHomePageRegistryRecord Read()
    {
        return new AccHomePageRegistryRecord(
            _registry.Read(StateValueName),
            _registry.Read(NumValueName),
            _registry.Read(ValueValueName),
            _registry.Read(UpdatedAtValueName));
    }

    public void Write(AccHomePageState state, long num, long value, long updatedAtUnixSeconds)
    {
        // Counts are stored as 32-bit DWord values, so anything outside the int range is rejected
        // rather than truncated by the casts below.
        if (num is < int.MinValue or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(num));
        }

        if (value is < int.MinValue or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        // The timestamp name is passed separately so that WriteRecord can write it after the three
        // counts.
        _registry.WriteRecord(UpdatedAtValueName, updatedAtUnixSeconds,
            new HomePageRegistryValue(StateValueName, (int)state, RegistryValueKind.DWord),
            new HomePageRegistryValue(NumValueName, (int)num, RegistryValueKind.DWord),
            new HomePageRegistryValue(ValueValueName, (int)value, RegistryValueKind.DWord));
    }
}

public sealed class AccHomePageValueStore : IAccHomePageValueStore
{
    /// <summary>
    /// On Load, a stored record older than this is replaced by the default.
    /// </summary>
    public static readonly TimeSpan ValidityPeriod = TimeSpan.FromHours(24);

    /// <summary>
    /// Returned without being written, and only when registry access throws; unlike SaveDefault's
    /// value, it carries the Unix epoch as its time.
    /// </summary>
    private static readonly AccHomePageValue DefaultValue = new(
        AccHomePageState.Scanning,
        -1,
        -1,
        DateTimeOffset.UnixEpoch);

    private readonly IAccHomePageValueRegistry _registry;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Action<string>? _logWarning;

    public AccHomePageValueStore(
        IAccHomePageValueRegistry? registry = null,
        Func<DateTimeOffset>? utcNow = null,
        Action<string>? logWarning = null)
    {
        _registry = registry ?? new CurrentUserAccHomePageValueRegistry();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _logWarning = logWarning;
    }

    public AccHomePageValue Load()
    {
        try
        {
            var record = _registry.Read();
            // WriteRecord adds the timestamp only as its last step, so a partly written record
            // shows up here as a null and is reset.
            if (record.State is null || record.Num is null || record.Value is null || record.UpdatedAt is null)
            {
                return SaveDefault();
            }

            if (!TryParseState(record.State, out var state) ||
                !TryParseInt64(record.Num, out var num) ||
                !TryParseInt64(record.Value, out var value) ||
                !TryParseInt64(record.UpdatedAt, out var updatedAt) ||
                !IsValidValue(state, num, value))
            {
                return SaveDefault();
            }

            DateTimeOffset updatedAtUtc;
            try
            {
                // This throws for seconds outside the range DateTimeOffset supports, which also
                // resets the record.
                updatedAtUtc = DateTimeOffset.FromUnixTimeSeconds(updatedAt);
            }
            catch (ArgumentOutOfRangeException)
            {
                return SaveDefault();
            }

            // For example, a record saved at 08:00 UTC and loaded 25 hours later gives an elapsed
            // time above 24 hours and a reset. A timestamp ahead of the clock gives a negative
            // elapsed time and also resets.
            var elapsed = _utcNow() - updatedAtUtc;
            return elapsed < TimeSpan.Zero || elapsed > ValidityPeriod
                ? SaveDefault()
                : new AccHomePageValue(state, num, value, updatedAtUtc);
        }
        catch (Exception ex)
        {
            // Any exception ends here, including one thrown by SaveDefault's write, and the
            // default is returned without another write attempt.
            _logWarning?.Invoke($"registry read failed: {ex.Message}");
            return DefaultValue;
        }
    }

    public void Save(AccHomePageState state, long num, long value)
    {
        // This is the same rule Load applies, so a saved value is not discarded as inconsistent on
        // the next read.
        if (!IsValidValue(state, num, value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "系统加速首页状态和计数不匹配");
        }

        // The timestamp is the injected clock in whole Unix seconds.
        _registry.Write(state, num, value, _utcNow().ToUnixTimeSeconds());
    }

    private AccHomePageValue SaveDefault()
    {
        var updatedAtUtc = _utcNow();
        var value = new AccHomePageValue(AccHomePageState.Scanning, -1, -1, updatedAtUtc);
        _registry.Write(value.State, value.Num, value.Value, updatedAtUtc.ToUnixTimeSeconds());
        return value;
    }

    /// <summary>
    /// DWord values come back as int and QWord values as long, and a string is also accepted.
    /// Enum.TryParse accepts numeric strings such as "99", so IsDefined is needed to reject numbers
    /// that match no member.
    /// </summary>
    internal static bool TryParseState(object value, out AccHomePageState state)
    {
        state = default;
        if (value is int intValue && Enum.IsDefined(typeof(AccHomePageState), intValue))
        {
            state = (AccHomePageState)intValue;
            return true;
        }

        // The range check keeps the int cast from wrapping a large long onto a defined member.
        if (value is long longValue && longValue is >= int.MinValue and <= int.MaxValue &&
            Enum.IsDefined(typeof(AccHomePageState), (int)longValue))
        {
            state = (AccHomePageState)(int)longValue;
            return true;
        }

        return value is string stringValue && Enum.TryParse(stringValue, ignoreCase: true, out state) &&
               Enum.IsDefined(state);
    }

    internal static bool TryParseInt64(object value, out long number)
    {
        switch (value)
        {
            case long longValue:
                number = longValue;
                return true;
            case int intValue:
                number = intValue;
                return true;
            case string stringValue:
                return long.TryParse(stringValue, out number);
            default:
                number = 0;
                return false;
        }
    }

    /// <summary>
    /// Scanning requires both counts to be -1. Scanned and AccEnd need 0 &lt;= value &lt;= num, so
    /// num 5 with value 3 passes and num 3 with value 5 fails. Any other state is invalid.
    /// </summary>
    internal static bool IsValidValue(AccHomePageState state, long num, long value)
    {
        return state switch
        {
            AccHomePageState.Scanning => num == -1 && value == -1,
            AccHomePageState.Scanned or AccHomePageState.AccEnd =>
                num >= 0 && value >= 0 && value <= num,
            _ => false
        };
    }
}
