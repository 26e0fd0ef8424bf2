/*
 * Reads a record and writes a read-only list of privacy registry values for each app id.
 */
namespace RenroRix.Settings;

public interface IPrivacyRegistry
{
    PrivacyRegistryRecord ReadByAppId(int appId);

    void WriteByAppId(
        int appId,
        System.Collections.Generic.IReadOnlyList<PrivacyRegistryValue> values);
}
