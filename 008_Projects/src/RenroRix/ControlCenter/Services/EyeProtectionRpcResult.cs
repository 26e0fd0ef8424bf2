/*
 * Result records for eye-protection RPC calls. Nullable flags and defaulted Error, Type and
 * IsAvailable members let a reply leave any of them unset.
 */
namespace RenroRix.ControlCenter.Services;

public sealed record EyeProtectionInfo(string ProductModel, EyeProtectionVersion Version);

public sealed record EyeProtectionStateResult(
    bool IsSupported,
    bool? IsEnabled,
    string? Error = null,
    int? Type = null);

public sealed record EyeProtectionSetResult(
    bool Success,
    bool? IsEnabled,
    string? Error = null,
    int? Type = null);

public sealed record EyeProtectionHdrStateResult(
    bool IsSupported,
    bool? IsEnabled,
    bool? IsAvailable = null,
    string? Error = null);
