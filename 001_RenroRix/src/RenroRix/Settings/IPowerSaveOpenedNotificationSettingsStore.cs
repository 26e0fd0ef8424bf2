/*
 * Persists a suppression flag for the power-save notification; SaveSuppressed takes no value, so
 * this interface offers no way to clear the flag.
 */
namespace RenroRix.Settings;

public interface IPowerSaveOpenedNotificationSettingsStore
{
    bool LoadSuppressed();

    void SaveSuppressed();
}
