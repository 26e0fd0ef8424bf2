using Microsoft.Win32;

namespace RenroRix.Settings
{
    /// <summary>The on-screen display switch (HKCU SOFTWARE\MI\MivoLia, on when the value is missing).</summary>
    public class OsdSwitchStore(IOsdSwitchRegistry? registry = null) : IOsdSwitchStore
    {
        private readonly IOsdSwitchRegistry _registry = registry ?? new OsdSwitchRegistry("OsdEnabled");

        public bool GetEnabled() => (_registry.Read() ?? 1) != 0;

        public void SetEnabled(bool enabled) => _registry.Write(enabled ? 1 : 0);
    }

    /// <summary>The on-screen display of the Caps Lock key.</summary>
    public sealed class OsdCapsLockStore() : OsdSwitchStore(new OsdSwitchRegistry("OsdCapsLockEnabled"));

    /// <summary>The on-screen display of the Num Lock key.</summary>
    public sealed class OsdNumLockStore() : OsdSwitchStore(new OsdSwitchRegistry("OsdNumLockEnabled"));

    internal sealed class OsdSwitchRegistry(string valueName) : IOsdSwitchRegistry
    {
        private const string KeyPath = @"SOFTWARE\MI\MivoLia";

        public int? Read()
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
            return key?.GetValue(valueName) as int?;
        }

        public void Write(int value)
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
            key.SetValue(valueName, value, RegistryValueKind.DWord);
        }
    }
}
