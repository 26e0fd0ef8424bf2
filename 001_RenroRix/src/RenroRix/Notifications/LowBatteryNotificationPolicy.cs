/*
 * Decides when the low-battery notification should be shown: only in Decepticon mode, at or below
 * ThresholdPercent, and at most once per low-battery cycle. Each observer updates the stored mode
 * or reading and returns true only on the call that first meets all three conditions.
 */
using RenroRix.ControlCenter.Models;

namespace RenroRix.Notifications;

internal sealed class LowBatteryNotificationPolicy
{
    internal const int ThresholdPercent = 30;

    private PerformanceModeValue? _mode;
    private int? _lastBatteryPercent;
    private bool _shownInCurrentLowBatteryCycle;

    internal bool ObserveMode(PerformanceModeValue mode)
    {
        _mode = mode;
        // Leaving Decepticon forgets the reading, so re-entering that mode returns false until a
        // new battery reading arrives.
        if (mode != PerformanceModeValue.Decepticon)
        {
            _lastBatteryPercent = null;
            _shownInCurrentLowBatteryCycle = false;
            return false;
        }

        return ShouldShowForCurrentBattery();
    }

    internal bool ObserveBatteryPercent(int percent)
    {
        // Readings 35, 30, 25, 31, 29 return false, true, false, false (cycle reset), true.
        _lastBatteryPercent = Math.Clamp(percent, 0, 100);
        if (_lastBatteryPercent > ThresholdPercent)
        {
            _shownInCurrentLowBatteryCycle = false;
        }

        return ShouldShowForCurrentBattery();
    }

    private bool ShouldShowForCurrentBattery()
    {
        if (_mode != PerformanceModeValue.Decepticon ||
            _shownInCurrentLowBatteryCycle ||
            _lastBatteryPercent is not { } percent ||
            percent > ThresholdPercent)
        {
            return false;
        }

        // Marks the cycle as shown so later low readings return false until the battery rises
        // above the threshold.
        _shownInCurrentLowBatteryCycle = true;
        return true;
    }
}
