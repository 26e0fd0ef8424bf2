/*
 * Queries and changes the PC's eye-protection setting and reads the screen HDR state through a
 * business RPC service. Each call sends a named method with a JSON body through InvokeRawAsync and
 * passes the raw response text to EyeProtectionProtocol for parsing. After a successful write, the
 * set methods read the state again and raise StateChanged with the flag that was read back. If
 * that read gives no flag, they use the requested one instead. The dynamic path also stores the
 * chosen type in EyeProtectionTypeMemory when enabling and resolves the reported type through it.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace RenroRix.ControlCenter.Services;

internal sealed class EyeProtectionService
{
    private static readonly AppLogger Log = AppLog.For<EyeProtectionService>();
    private readonly ControlCenterBusinessRpcService _businessRpcService;

    /// <summary>
    /// Raised only after a set call succeeds, with the enabled flag and the type; the type may be
    /// null on the basic path.
    /// </summary>
    internal event Action<bool, int?>? StateChanged;

    /// <summary>
    /// Builds its own RPC service; the other constructor lets a caller supply a shared one.
    /// </summary>
    internal EyeProtectionService()
        : this(new ControlCenterBusinessRpcService())
    {
    }

    internal EyeProtectionService(ControlCenterBusinessRpcService businessRpcService)
    {
        _businessRpcService = businessRpcService;
    }

    internal async Task<EyeProtectionInfo> GetInfoAsync()
    {
        var basicInfoJson = await _businessRpcService.InvokeRawAsync(
            "get_pc_basic_info",
            "{}").ConfigureAwait(false);
        var productModel = EyeProtectionProtocol.ParseProductModel(basicInfoJson);
        var version = EyeProtectionProtocol.ResolveVersion(productModel);
        // The product model is masked before logging, while the resolved version is logged as is.
        Log.Info($"EyeProtection.GetInfo model={AppLog.MaskMessage(productModel)}, version={version}");
        return new EyeProtectionInfo(productModel, version);
    }

    internal async Task<EyeProtectionStateResult> GetStateAsync(EyeProtectionVersion version)
    {
        // Only Dynamic uses the type-aware query; every other version falls to the plain one.
        var method = version == EyeProtectionVersion.Dynamic
            ? "get_eye_protection_type"
            : "get_eye_protection";
        var jsonText = await _businessRpcService.InvokeRawAsync(method, "{}").ConfigureAwait(false);
        var state = EyeProtectionProtocol.ParseState(jsonText);
        Log.Info($"EyeProtection.GetState version={version}, supported={state.IsSupported}, " +
            $"enabled={state.IsEnabled?.ToString() ?? "unknown"}, type={state.Type?.ToString() ?? "unknown"}, " +
            $"hasError={state.Error is not null}");
        return state;
    }

    internal async Task<EyeProtectionSetResult> SetBasicStateAsync(bool enabled)
    {
        // Produces a body such as {"on_off":1} for true or {"on_off":0} for false, using the
        // record's JsonPropertyName.
        var request = JsonSerializer.Serialize(
            new EyeProtectionSetRequest(enabled ? 1 : 0));
        var result = EyeProtectionProtocol.ParseSet(
            await _businessRpcService.InvokeRawAsync(
                "set_eye_protection",
                request).ConfigureAwait(false));
        Log.Info($"EyeProtection.SetBasicState target={enabled}, success={result.Success}, " +
            $"enabled={result.IsEnabled?.ToString() ?? "unknown"}, hasError={result.Error is not null}");
        // A failed write returns the parsed result directly, with no re-read and no event.
        if (!result.Success)
        {
            return result;
        }

        // Reads the state again so the event and result reflect what the device reports rather
        // than what was requested.
        var state = await GetStateAsync(EyeProtectionVersion.Basic).ConfigureAwait(false);
        if (state.IsEnabled is { } enabledValue)
        {
            StateChanged?.Invoke(enabledValue, state.Type);
            return new EyeProtectionSetResult(true, enabledValue, state.Error, state.Type);
        }

        StateChanged?.Invoke(enabled, state.Type);
        return new EyeProtectionSetResult(true, enabled, state.Error, null);
    }

    internal async Task<EyeProtectionSetResult> SetDynamicStateAsync(bool enabled, int type)
    {
        // Normalized once up front so the request, the log line and the recorded memory all use
        // the same type.
        var normalizedType = EyeProtectionProtocol.NormalizeType(type);
        var request = EyeProtectionProtocol.BuildDynamicSetRequest(enabled, normalizedType);
        var result = EyeProtectionProtocol.ParseSet(
            await _businessRpcService.InvokeRawAsync(
                "set_eye_protection_type",
                request).ConfigureAwait(false));
        Log.Info($"EyeProtection.SetDynamicState target={enabled}, type={normalizedType}, " +
            $"success={result.Success}, enabled={result.IsEnabled?.ToString() ?? "unknown"}, " +
            $"responseType={result.Type?.ToString() ?? "unknown"}, hasError={result.Error is not null}");
        if (!result.Success)
        {
            return result;
        }

        if (enabled)
        {
            // Only enabling records a type, so turning the setting off leaves the remembered type
            // intact.
            RenroRix.Services.EyeProtectionTypeMemory.Record(normalizedType);
        }

        var state = await GetStateAsync(EyeProtectionVersion.Dynamic).ConfigureAwait(false);
        if (state.IsEnabled is { } enabledValue)
        {
            // Prefers the type from the re-read, falls back to the requested type, and normalizes
            // it before the memory picks the effective type for this enabled flag.
            var stateType = RenroRix.Services.EyeProtectionTypeMemory.ResolveEffectiveType(
                enabledValue,
                EyeProtectionProtocol.NormalizeType(state.Type ?? normalizedType));
            StateChanged?.Invoke(enabledValue, stateType);
            return new EyeProtectionSetResult(true, enabledValue, state.Error, stateType);
        }

        // The re-read gave no enabled flag, so the requested flag and type are taken as the
        // outcome.
        var effectiveType = RenroRix.Services.EyeProtectionTypeMemory.ResolveEffectiveType(
            enabled,
            normalizedType);
        StateChanged?.Invoke(enabled, effectiveType);
        return new EyeProtectionSetResult(true, enabled, state.Error, effectiveType);
    }

    internal async Task<EyeProtectionHdrStateResult> GetHdrStateAsync()
    {
        var state = EyeProtectionProtocol.ParseHdrState(
            await _businessRpcService.InvokeRawAsync(
                "get_screen_hdr",
                "{}").ConfigureAwait(false));
        Log.Info($"EyeProtection.GetHdrState supported={state.IsSupported}, " +
            $"enabled={state.IsEnabled?.ToString() ?? "unknown"}, " +
            $"available={state.IsAvailable?.ToString() ?? "unknown"}, " +
            $"hasError={state.Error is not null}");
        return state;
    }
}

/// <summary>
/// Serialized as the set_eye_protection request body.
/// </summary>
internal sealed record EyeProtectionSetRequest(
    [property: JsonPropertyName("on_off")] int OnOff);
