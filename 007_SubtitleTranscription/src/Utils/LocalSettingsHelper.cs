/*
 * Stores two per-user settings, a flag and an export folder, as named values under one
 * HKEY_CURRENT_USER subkey. Each property reads through ReadValueWithDefault and writes through
 * WriteValue, which reopen the subkey on every call, so nothing is cached in memory.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace SubtitleTranscription.Utils
{
    public class LocalSettingsHelper
    {
        private static string registryPath = "Software\\Contoso\\SvrCModule\\Subtitle"; 
        static string notNoticeExiting = "NotNoticeExiting";
        static string exportFilePath = "ExportFilePath";
        static string defaultExportPath = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)).FullName + "\\Downloads";
        public static bool NotNoticeExiting
        {
            // SetValue stores a bool as the string "True" or "False", and Convert.ChangeType
            // parses that string back into a bool on read.
            get => ReadValueWithDefault<bool>(notNoticeExiting,false);
            set
            {
                WriteValue(notNoticeExiting, value);
            }
        }

        public static string ExportFilePath
        {
            get => ReadValueWithDefault<string>(exportFilePath, defaultExportPath);
            set
            {
                WriteValue(exportFilePath, value);
            }
        }

        public static void WriteValue(string key, object value)
        {
            // Opens the subkey writable and creates it when it is absent, so the first write also
            // works for a new user.
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(registryPath, true);
            if (regKey == null)
            {
                regKey = Registry.CurrentUser.CreateSubKey(registryPath, true);
            }
            regKey.SetValue(key, value);
        }

        public static T ReadValueWithDefault<T>(string key, T defaultValue)
        {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(registryPath);
            if (regKey == null)
            {
                // Writes the default back only when the whole subkey is missing; if the subkey
                // exists but lacks this value, GetValue returns defaultValue and nothing is
                // stored.
                WriteValue(key, defaultValue);
                return defaultValue;
            }
            else
            {
                return (T)Convert.ChangeType(regKey.GetValue(key, defaultValue), typeof(T));
            }
        }
    }
}
