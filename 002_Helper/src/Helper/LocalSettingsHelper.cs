using System;
using Microsoft.Win32;

namespace TalneLin.Helper
{
    public class LocalSettingsHelper
    {
        private static string s_registerPath = @"Software\MI\BratelixPCManager";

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

        private static void WriteValue(string key, object value)
        {
            RegistryKey registerKey = null;
            try
            {
                registerKey = Registry.CurrentUser.OpenSubKey(s_registerPath, true);
                if (registerKey == null)
                {
                    registerKey = Registry.CurrentUser.CreateSubKey(s_registerPath, true);
                }
                registerKey.SetValue(key, value);
            }
            finally
            {
                registerKey?.Dispose();
            }
        }

        private static T ReadValueWithDefault<T>(string key, T defaultValue)
        {
            T result = defaultValue;
            RegistryKey registerKey = null;
            try
            {
                registerKey = Registry.CurrentUser.OpenSubKey(s_registerPath);
                if (registerKey == null)
                {
                    WriteValue(key, defaultValue);
                    return result;
                }
                try
                {
                    result = (T)Convert.ChangeType(registerKey.GetValue(key, defaultValue), typeof(T));
                }
                catch (Exception ex)
                {
                    LogHelper.Warn(nameof(LocalSettingsHelper), $"ReadValueWithDefault Convert.ChangeType failed for key={key}, fallback to default: {ex}");
                    result = defaultValue;
                }
            }
            finally
            {
                registerKey?.Dispose();
            }
            return result;
        }
    }
}
