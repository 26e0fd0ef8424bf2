/*
 * Fixes the countdown length and the mode choices for the first power-save prompt, and checks when
 * that prompt applies. Confirming selects LongBatteryLife. Cancelling restores the previous mode
 * only for Heartbeat-sourced prompts and otherwise falls back to Speed.
 */
using RenroRix.ControlCenter.Models;

namespace RenroRix.Notifications;

internal static class FirstPowerSaveNotificationProtocol
{
    internal const int InitialCountdownSeconds = 9;
    internal const PerformanceModeValue CancelMode = PerformanceModeValue.Speed;
    internal const PerformanceModeValue ConfirmMode = PerformanceModeValue.LongBatteryLife;

    /// <summary>
    /// Returns the given previous mode unchanged, so a null argument yields null.
    /// </summary>
    internal static PerformanceModeValue? GetTimeoutMode(PerformanceModeValue? previousMode = null)
    {
        return previousMode;
    }

    internal static PerformanceModeValue GetConfirmMode()
    {
        return PerformanceModeValue.LongBatteryLife;
    }

    internal static PerformanceModeValue GetCancelMode(
        FirstPowerSavePromptSource source,
        PerformanceModeValue? previousMode)
    {
        return source == FirstPowerSavePromptSource.Heartbeat && previousMode is { } mode
            ? mode
            : PerformanceModeValue.Speed;
    }

    /// <summary>
    /// The response is trimmed first, so " 2 " passes; null, text or any number other than 1 or 2
    /// gives false.
    /// </summary>
    internal static bool IsSdkPowerSavePrompt(string? response)
    {
        return int.TryParse(response?.Trim(), out var mode)
            && mode is 1 or 2;
    }

    internal static bool ShouldShowForCurrentMode(PerformanceModeValue mode)
    {
        return mode == PerformanceModeValue.LongBatteryLife;
    }

    internal static bool ShouldExitForRepeatedSdkPrompt(bool isPromptVisible)
    {
        return isPromptVisible;
    }
}
