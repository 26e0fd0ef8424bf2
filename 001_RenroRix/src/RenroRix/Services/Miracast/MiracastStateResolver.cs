using RenroRix.ControlCenter.Models;
using RenroRix.Services.SmartShare;

namespace RenroRix.Services.Miracast;

/// <summary>
/// Maps Miracast projection modes to the device card's TV cast synergy states and back.
/// </summary>
internal static class MiracastStateResolver
{
    public static MiracastProjectionMode ToProjectionMode(DeviceSynergyState state)
    {
        if (state.HasFlag(DeviceSynergyState.TVCastClone))
            return MiracastProjectionMode.Clone;
        if (state.HasFlag(DeviceSynergyState.TVCastExtend))
            return MiracastProjectionMode.Extend;
        if (state.HasFlag(DeviceSynergyState.TVCastWindow))
            return MiracastProjectionMode.Window;
        return MiracastProjectionMode.Unknown;
    }

    public static DeviceSynergyState ToSynergyState(MiracastProjectionMode mode) => mode switch
    {
        MiracastProjectionMode.Clone => DeviceSynergyState.TVCastClone,
        MiracastProjectionMode.Extend => DeviceSynergyState.TVCastExtend,
        MiracastProjectionMode.Window => DeviceSynergyState.TVCastWindow,
        _ => DeviceSynergyState.None
    };

    public static DeviceSubWorkState ResolveSubWorkState(DeviceSynergyStage stage)
    {
        DeviceSynergyState state = ToSynergyState(ToProjectionMode(stage.State));
        return state == DeviceSynergyState.None
            ? DeviceSubWorkState.Normal
            : stage.GetSubWorkState(state);
    }
}
