/*
 * Wraps one registry key under the current user's hive that holds the home-page values, opening or
 * creating it for each read or write and closing it afterwards. WriteRecord deletes the record's
 * timestamp before rewriting the other values and writes the timestamp last, so a reader can spot
 * an unfinished write by the missing timestamp.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace RenroRix.Settings;

internal readonly record struct HomePageRegistryValue(string Name, object Value, RegistryValueKind Kind);

[SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "This type is the registry boundary for instance-owned home-page state.")]
internal sealed class CurrentUserHomePageRegistry
{
    private const string RegistryPath = @"Software\MI\HomePage";

    public object? Read(string valueName)
    {
        using var key = OpenKey();
        return key.GetValue(valueName);
    }

    public void WriteRecord(string updatedAtValueName, long updatedAtUnixSeconds,
        params HomePageRegistryValue[] values)
    {
        using var key = OpenKey();
        // Deleting first means a failure partway through leaves no timestamp beside partly updated
        // values; a missing value here is not an error.
        key.DeleteValue(updatedAtValueName, throwOnMissingValue: false);
        foreach (var value in values)
        {
            key.SetValue(value.Name, value.Value, value.Kind);
        }

        key.SetValue(updatedAtValueName, updatedAtUnixSeconds, RegistryValueKind.QWord);
    }

    private static RegistryKey OpenKey()
    {
        // CreateSubKey opens the key if it already exists, so each call works on its own writable
        // handle.
        return Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true)
            ?? throw new InvalidOperationException("无法创建首页状态注册表项");
    }
}
