/*
 * Driver home page states, with gapped explicit numbers. A registry writes a state, a value and a
 * Unix-seconds time, and a simpler store saves without a time.
 */
namespace RenroRix.Settings;

public enum DriverHomePageState
{
    Scanning = 1,
    ScanEnd = 2,
    ScanFail = 3,
    RepairEnd = 5,
}

public interface IDriverHomePageValueRegistry
{
    DriverHomePageRegistryRecord Read();

    void Write(
        DriverHomePageState state,
        long value,
        long updatedAtUnixSeconds);
}

public interface IDriverHomePageValueStore
{
    DriverHomePageValue Load();

    void Save(DriverHomePageState state, long value);
}
