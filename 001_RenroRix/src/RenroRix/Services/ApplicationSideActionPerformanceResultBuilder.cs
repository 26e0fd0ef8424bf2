/*
 * Builds JSON payloads that report the performance modes available to an application-side action.
 * Each visible mode becomes an object with a display label and a selected flag, and the list is
 * wrapped together with a numeric status. BuildSuccess and BuildAlreadyInCurrentMode both go
 * through BuildWithStatus and differ only in the status code. BuildDefaultWithStatus sends an
 * empty mode list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RenroRix.ControlCenter.Models;

namespace RenroRix.Services;

internal static class ApplicationSideActionPerformanceResultBuilder
{
    /// <summary>
    /// GetModeLabel uses these labels for known modes. Any mode that is not in this map falls back
    /// to its enum name.
    /// </summary>
    private static readonly IReadOnlyDictionary<PerformanceModeValue, string> ModeLabels =
        new Dictionary<PerformanceModeValue, string>
        {
            [PerformanceModeValue.Silence] = "静谧模式",
            [PerformanceModeValue.Balance] = "均衡模式",
            [PerformanceModeValue.Speed] = "极速模式",
            [PerformanceModeValue.Decepticon] = "狂暴模式",
            [PerformanceModeValue.Intelligent] = "智能模式",
            [PerformanceModeValue.LongBatteryLife] = "省电模式"
        };

    internal static string BuildSuccess(
        IReadOnlyList<PerformanceModeValue> visibleModes,
        PerformanceModeValue selectedMode)
    {
        return BuildWithStatus(visibleModes, selectedMode, 0);
    }

    internal static string BuildAlreadyInCurrentMode(
        IReadOnlyList<PerformanceModeValue> visibleModes,
        PerformanceModeValue selectedMode)
    {
        // This differs from BuildSuccess only in its status: -10 here, where BuildSuccess uses 0.
        return BuildWithStatus(visibleModes, selectedMode, -10);
    }

    internal static string BuildWithStatus(
        IReadOnlyList<PerformanceModeValue> visibleModes,
        PerformanceModeValue selectedMode,
        int status)
    {
        // If the selected mode is not visible, the first visible mode is marked as selected
        // instead. For example, visible [Speed, Balance] with Silence selected marks Speed. An
        // empty list leaves nothing selected.
        if (visibleModes.Count > 0 && !visibleModes.Contains(selectedMode))
        {
            selectedMode = visibleModes[0];
        }

        // The anonymous member names become the JSON keys "name" and "selected", because the
        // default serializer options keep names as written.
        var safeModes = visibleModes
            .Select(mode => new
            {
                name = GetModeLabel(mode),
                selected = mode == selectedMode
            })
            .ToArray();

        var response = new { status, modes = safeModes };
        return JsonSerializer.Serialize(response);
    }

    internal static string GetModeLabel(PerformanceModeValue mode)
    {
        return ModeLabels.TryGetValue(mode, out var label)
            ? label
            : mode.ToString();
    }

    internal static string BuildDefaultWithStatus(int status)
    {
        // Produces {"status":N,"modes":[]}.
        var response = new { status, modes = Array.Empty<object>() };
        return JsonSerializer.Serialize(response);
    }
}
