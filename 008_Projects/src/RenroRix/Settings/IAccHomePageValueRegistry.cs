/*
 * Declares the scan and acceleration states, two operation codes, and two contracts that persist a
 * state and two long values, one with a Unix-seconds timestamp.
 */
namespace RenroRix.Settings;

public enum AccHomePageState
{
    Scanning = 1,
    ScanEnd = 2,
    /// <summary>
    /// Scanned is an alias of ScanEnd with value 2, so the two names compare equal.
    /// </summary>
    Scanned = ScanEnd,
    AccEnd = 3,
}

public enum AccHomePageOperation
{
    StartupItems = 0,
    Accelerate = 1,
}

public interface IAccHomePageValueRegistry
{
    AccHomePageRegistryRecord Read();

    void Write(
        AccHomePageState state,
        long num,
        long value,
        long updatedAtUnixSeconds);
}

public interface IAccHomePageValueStore
{
    AccHomePageValue Load();

    void Save(AccHomePageState state, long num, long value);
}
