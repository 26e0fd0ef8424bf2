/*
 * Keeps a model's list of added button keys with a layout version, and upgrades older configs in
 * place. MigrateToCurrentVersion returns true only when it changed the config; a null list becomes
 * empty first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenroRix.ControlCenter.Models;

public sealed class ButtonLayoutConfig
{
    public string Model { get; set; } = null!;
    public int Version { get; set; } = CurrentVersion;
    public List<string> AddedButtons { get; set; } = [];

    public const int CurrentVersion = 2;

    internal bool MigrateToCurrentVersion()
    {
        if (Version >= CurrentVersion)
        {
            return false;
        }

        AddedButtons ??= [];

        if (Version < 2)
        {
            const string screenShotKey = "ScreenShot";
            // An ordinal match stops a duplicate. For example, Version 1 with ["ScreenShot"] keeps
            // the same list and becomes Version 2.
            if (!AddedButtons.Contains(screenShotKey, StringComparer.Ordinal))
            {
                AddedButtons.Add(screenShotKey);
            }
        }

        Version = CurrentVersion;
        return true;
    }
}
