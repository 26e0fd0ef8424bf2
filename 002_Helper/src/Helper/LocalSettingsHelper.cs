/*
 * Stores user preferences as values under a fixed key in the current user's registry hive;
 * RemindVisible reads with a default of true and writes through the same helpers.
 */
using System;
using Microsoft.Win32;

namespace TalneLin.Helper
{
    public class LocalSettingsHelper
    {
        private static string s_registryPath = @"Software\MI\BratelixPCManager";

        public static bool RemindVisible
        {
            get
            {
                return ReadValueWithDefault("RemindVisible", true);
            }
            set
            {
                WriteValue("RemindVisible", value);
            }
        }

        /// <summary>
        /// Opens the key for writing and creates it when missing; the key is disposed in finally
        /// even if SetValue throws.
        /// </summary>
        private static void WriteValue(string key, object value)
        {
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.CurrentUser.OpenSubKey(s_registryPath, true);
                if (registryKey == null)
                {
                    registryKey = Registry.CurrentUser.CreateSubKey(s_registryPath, true);
                }
                registryKey.SetValue(key, value);
            }
            finally
            {
                registryKey?.Dispose();
            }
        }

        /// <summary>
        /// When the key is absent, the default is written (which creates the key) and returned.
        /// Otherwise the stored value, or the default if the value is missing, is converted to T,
        /// and a conversion error is logged and returns the default. Example: a bool written
        /// through SetValue is stored as the text "True", which Convert.ChangeType turns back into
        /// true.
        /// </summary>
        private static T ReadValueWithDefault<T>(string key, T defaultValue)
        {
            T result = defaultValue;
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.CurrentUser.OpenSubKey(s_registryPath);
                if (registryKey == null)
                {
                    WriteValue(key, defaultValue);
                    return result;
                }
                try
                {
                    result = (T)Convert.ChangeType(registryKey.GetValue(key, defaultValue), typeof(T));
                }
                catch (Exception ex)
                {
                    LogHelper.Warn(nameof(LocalSettingsHelper), $"ReadValueWithDefault Convert.ChangeType failed for key={key}, fallback to default: {ex}");
                    result = defaultValue;
                }
            }
            finally
            {
                registryKey?.Dispose();
            }
            return result;
        }
    }
}
