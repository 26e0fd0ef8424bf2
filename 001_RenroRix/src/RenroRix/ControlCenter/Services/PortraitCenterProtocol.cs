namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Reads get/set_center_portrait answers and register_center_portrait_change pushes: the same
/// {code, data:{on_off}} shape as the eye-protection methods.
/// </summary>
internal static class PortraitCenterProtocol
{
    internal static PortraitCenterStateResult ParseStateResponse(string responseJson)
    {
        var state = EyeProtectionProtocol.ParseState(responseJson);
        return new PortraitCenterStateResult(state.IsSupported, state.IsEnabled, state.Error);
    }

    internal static PortraitCenterSetResult ParseSetResponse(string responseJson)
    {
        var result = EyeProtectionProtocol.ParseSet(responseJson);
        return new PortraitCenterSetResult(result.Success, result.IsEnabled, result.Error);
    }
}

public sealed record PortraitCenterStateResult(
    bool? IsSupported,
    bool? IsEnabled,
    string? Error);

public sealed record PortraitCenterSetResult(
    bool Success,
    bool? IsEnabled,
    string? Error);
