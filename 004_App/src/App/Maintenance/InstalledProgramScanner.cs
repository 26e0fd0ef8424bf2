/*
 * Builds a static list of installed programs from two registry locations, one under
 * HKEY_CLASSES_ROOT and one under HKEY_CURRENT_USER. Each subkey that holds both a display-name
 * string and an uninstall string becomes an InstalledProgram entry.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace App.Maintenance
{
    internal class InstalledProgramScanner
    {
        /// <summary>
        /// Null until the first ScanRegistry call, then reused and refilled on every scan.
        /// </summary>
        internal static List<InstalledProgram> Programs;

        internal static void ScanRegistry()
        {
            if (InstalledProgramScanner.Programs == null)
            {
                InstalledProgramScanner.Programs = new List<InstalledProgram>();
            }
            // Results from earlier scans are discarded. If a later step throws, the list keeps
            // only the entries added so far.
            InstalledProgramScanner.Programs.Clear();
            try
            {
                RegistryKey classesRootKey = Registry.ClassesRoot.OpenSubKey(Resources.StringTable.GetString273());
                if (classesRootKey != null)
                {
                    InstalledProgramScanner.ScanKey(classesRootKey);
                    classesRootKey.Close();
                }
                RegistryKey currentUserKey = Registry.CurrentUser.OpenSubKey(Resources.StringTable.GetString274());
                if (currentUserKey != null)
                {
                    InstalledProgramScanner.ScanKey(currentUserKey);
                    currentUserKey.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Subkeys missing either value, or holding a non-string value, are skipped silently.
        /// Duplicates are not filtered.
        /// </summary>
        private static void ScanKey(RegistryKey registryKey)
        {
            if (registryKey != null)
            {
                string[] subKeyNames = registryKey.GetSubKeyNames();
                if (subKeyNames != null && subKeyNames.Length != 0)
                {
                    string[] array = subKeyNames;
                    for (int i = 0; i < array.Length; i++)
                    {
                        string name = array[i];
                        RegistryKey subKey = registryKey.OpenSubKey(name);
                        if (subKey != null)
                        {
                            object uninstallString = subKey.GetValue(Resources.StringTable.GetString275());
                            // The uninstall value is checked first, so subkeys without it never
                            // have their display name read.
                            if (uninstallString != null && uninstallString is string)
                            {
                                object displayName = subKey.GetValue(Resources.StringTable.GetString276());
                                if (displayName != null && displayName is string)
                                {
                                    InstalledProgram item = new InstalledProgram
                                    {
                                        DisplayName = (string)displayName,
                                        UninstallString = (string)uninstallString
                                    };
                                    InstalledProgramScanner.Programs.Add(item);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
