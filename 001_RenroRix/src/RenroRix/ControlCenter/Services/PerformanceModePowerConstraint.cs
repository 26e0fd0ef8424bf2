using RenroRix.ControlCenter.Models;
using RenroRix.Services;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Why a mode that the model supports is not offered now: it needs the (rated) power adapter, or it is a
/// battery-only mode while the adapter is connected. Null when the power state is not the reason.
/// </summary>
internal static class PerformanceModePowerConstraint
{
    internal static TargetCode? Evaluate(
        PerformanceModeValue requestedMode,
        bool isEffectiveAcPower,
        IReadOnlyList<PerformanceModeValue> visibleModes,
        IReadOnlyList<PerformanceModeValue> modelSupportedModes)
    {
        if (visibleModes.Contains(requestedMode) || !modelSupportedModes.Contains(requestedMode))
        {
            return null;
        }

        return isEffectiveAcPower ? TargetCode.kPOWER_ADAPTER_CONNECTED : TargetCode.kNO_POWER_ADAPTER;
    }
}
