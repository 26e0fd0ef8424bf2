/*
 * Reports whether location access is allowed machine-wide by reading the location consent value
 * from HKEY_LOCAL_MACHINE. The registry reader can be supplied through the constructor.
 */
using System;
using Microsoft.Win32;

namespace RenroRix.Settings
{
    internal sealed class CurrentMachineLocationServiceRegistry : ILocationServiceRegistry
    {
        private const string RegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";
        private const string ValueName = "Value";

        public string? Read()
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, writable: false);
            if (key == null)
                return null;

            // Prefers the named "Value" entry and falls back to the key's default value. A
            // non-string value counts as null.
            return key.GetValue(ValueName) as string
                ?? key.GetValue(string.Empty) as string;
        }
    }

    public sealed class LocationServiceStore : ILocationServiceStore
    {
        private readonly ILocationServiceRegistry _registry;

        public LocationServiceStore(ILocationServiceRegistry? registry = null)
        {
            _registry = registry ?? new CurrentMachineLocationServiceRegistry();
        }

        /// <summary>
        /// True only for "Allow" in any letter case. A missing key, null, any other text or a
        /// thrown exception all give false.
        /// </summary>
        public bool GetEnabled()
        {
            try
            {
                return string.Equals(_registry.Read(), "Allow", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
