/*
 * Maps the last Miracast projection mode to what a click on a device-list entry does. Clone and
 * Extend start that mode directly, Window opens the window selector, and any other value,
 * including ones not listed here, falls back to the mode selector.
 */
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

internal enum MiracastListClickAction
{
    ShowModeSelector,
    StartClone,
    StartExtend,
    ShowWindowSelector
}

internal static class MiracastListClickPolicy
{
    internal static MiracastListClickAction Resolve(RenroRix.Services.SmartShare.MiracastProjectionMode lastMode)
    {
        return lastMode switch
        {
            RenroRix.Services.SmartShare.MiracastProjectionMode.Clone => MiracastListClickAction.StartClone,
            RenroRix.Services.SmartShare.MiracastProjectionMode.Extend => MiracastListClickAction.StartExtend,
            RenroRix.Services.SmartShare.MiracastProjectionMode.Window => MiracastListClickAction.ShowWindowSelector,
            _ => MiracastListClickAction.ShowModeSelector,
        };
    }
}
