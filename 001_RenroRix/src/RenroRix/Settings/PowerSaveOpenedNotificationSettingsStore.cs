using System;
using System.IO;
using Microsoft.Win32;

namespace RenroRix.Settings
{
    /// <summary>
    /// Keeps a per-user suppression flag in the current user's registry hive, and the only state it
    /// holds is the key path fixed at construction.
    /// </summary>
    public sealed class PowerSaveOpenedNotificationSettingsStore : IPowerSaveOpenedNotificationSettingsStore
    {
        private const string DefaultRegistryPath = @"SOFTWARE\MI\SvrCModule\PerformanceMode\POWER";
        private const string SuppressedValueName = "DoNotRemind";
        private readonly string _registryPath;

        public PowerSaveOpenedNotificationSettingsStore(string? registryPath = null)
        {
            // A null argument falls back to the default path under HKEY_CURRENT_USER.
            _registryPath = registryPath ?? DefaultRegistryPath;
        }

        public bool LoadSuppressed()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_registryPath, writable: false);
                // The value counts as suppressed only if it is a DWORD equal to 1, so a missing
                // key, a missing value, another type or another number all read as false.
                return key?.GetValue(SuppressedValueName) is int value && value == 1;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException or PlatformNotSupportedException)
            {
                // Access and platform errors return false rather than throwing.
                return false;
            }
        }

        public void SaveSuppressed()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.CreateSubKey(_registryPath, writable: true);
                // CreateSubKey also creates any missing keys along the path, and the value is
                // written as a DWORD 1 to match the int check in LoadSuppressed.
                key?.SetValue(SuppressedValueName, 1, RegistryValueKind.DWord);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
            }
        }
    }
}
