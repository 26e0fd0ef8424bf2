/*
 * Describes one packaged-app launch outcome with optional identity, process and native error
 * details.
 */
namespace RenroRix.ControlCenter.Services;

internal readonly record struct PackagedAppLaunchResult(
    bool Success,
    PackagedAppLaunchFailure Failure,
    string? AppUserModelId = null,
    uint ProcessId = 0,
    int NativeError = 0);
