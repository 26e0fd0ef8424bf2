/*
 * Nullable integer OSD switch registry, beside a boolean enabled store.
 */
namespace RenroRix.Settings;

public interface IOsdSwitchRegistry
{
    int? Read();

    void Write(int value);
}

public interface IOsdSwitchStore
{
    bool GetEnabled();

    void SetEnabled(bool enabled);
}
