/*
 * Clean home page states and operations, with gapped explicit numbers. The registry interface
 * writes a state, a value and a Unix-seconds time, while the store saves only a state and a value.
 */
namespace RenroRix.Settings;

public enum CleanHomePageState
{
    Scanning = 1,
    ScanEnd = 4,
    CleanupEnd = 7,
}

public enum CleanHomePageOperation
{
    Scan = 0,
    RubbishDetail = 1,
    Cleanup = 2,
}

public interface ICleanHomePageValueRegistry
{
    CleanHomePageRegistryRecord Read();

    void Write(
        CleanHomePageState state,
        long value,
        long updatedAtUnixSeconds);
}

public interface ICleanHomePageValueStore
{
    CleanHomePageValue Load();

    void Save(CleanHomePageState state, long value);
}
