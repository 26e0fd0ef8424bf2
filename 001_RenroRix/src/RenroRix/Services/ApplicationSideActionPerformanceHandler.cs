/*
 * Handles application-side requests to read or change the performance mode, answering each with a
 * target code and a JSON payload that carries the visible mode list, the selected mode and a
 * status number. Both public paths build a context through QueryContextAsync. That method reads
 * the current mode and modern-mode support from PerformanceModeService, reads AC power locally and
 * falls back to the service, and checks the rated adapter when needed. PerformanceModeMapping then
 * turns these into the modes visible now and the modes the model supports at all. SetModeAsync
 * uses that context to refuse modes hidden under the present power state before it asks the
 * service to switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RenroRix;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;

namespace RenroRix.Services;

internal sealed class ApplicationSideActionPerformanceHandler
{
    private static readonly AppLogger Log = AppLog.For<ApplicationSideActionPerformanceHandler>();

    /// <summary>
    /// Keys are compared ordinally, so the incoming name must match one of these six keys exactly;
    /// any other name fails parsing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PerformanceModeValue> ModeNames = new Dictionary<string, PerformanceModeValue>(StringComparer.Ordinal)
    {
        ["静谧模式"] = PerformanceModeValue.Silence,
        ["均衡模式"] = PerformanceModeValue.Balance,
        ["极速模式"] = PerformanceModeValue.Speed,
        ["狂暴模式"] = PerformanceModeValue.Decepticon,
        ["智能模式"] = PerformanceModeValue.Intelligent,
        ["省电模式"] = PerformanceModeValue.LongBatteryLife,
    };
    private readonly PerformanceModeService _performanceModeService;
    /// <summary>
    /// Returns null when the local power line state cannot be resolved, which makes
    /// QueryContextAsync ask the service instead.
    /// </summary>
    private readonly Func<bool?> _localAcPowerProvider;
    /// <summary>
    /// Uses the shared service instance and reads AC power from the Windows Forms power status.
    /// </summary>
    internal ApplicationSideActionPerformanceHandler()
        : this(PerformanceModeService.Instance)
    {
    }

    internal ApplicationSideActionPerformanceHandler(PerformanceModeService performanceModeService)
        : this(performanceModeService, ReadLocalAcPower)
    {
    }

    /// <summary>
    /// The other constructors chain here, so this is the only place the two fields are set.
    /// </summary>
    internal ApplicationSideActionPerformanceHandler(
        PerformanceModeService performanceModeService,
        Func<bool?> localAcPowerProvider)
    {
        _performanceModeService = performanceModeService;
        _localAcPowerProvider = localAcPowerProvider;
    }

    private static bool? ReadLocalAcPower()
    {
        return InterconnectPowerSavingStateResolver.ResolveAcPowerConnected(
            System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus);
    }

    internal async Task<ApplicationSideActionResult> GetModesAsync(CancellationToken cancellationToken)
    {
        var context = await QueryContextAsync(cancellationToken).ConfigureAwait(false);
        if (context is null)
        {
            return ApplicationSideActionResult.Failed();
        }

        // Pairs each visible mode's label with whether it equals the current mode.
        var modePanelModes = context.VisibleModes.Select(mode => (
            modeName: ApplicationSideActionPerformanceResultBuilder.GetModeLabel(mode),
            selected: mode == context.CurrentMode)).ToArray();
        // Exactly one entry must be selected; when the current mode is missing from the visible
        // list (for example hidden by the power state), the count is zero and the call fails.
        if (modePanelModes.Length == 0 || modePanelModes.Count(item => item.selected) != 1)
        {
            Log.Warn("Get performance modes failed: current mode is not in visible mode list");
            return ApplicationSideActionResult.Failed();
        }

        return ApplicationSideActionResult.Succeeded(
            ApplicationSideActionPerformanceResultBuilder.BuildSuccess(context.VisibleModes, context.CurrentMode));
    }

    internal async Task<ApplicationSideActionResult> SetModeAsync(string inputJson, CancellationToken cancellationToken)
    {
        // Even on bad input the context is queried so the failure reply can still carry the mode
        // list; if that query also fails, a default payload with status -1 is sent.
        if (!TryParseMode(inputJson, out var requestedMode))
        {
            Log.Warn("Set performance mode rejected: invalid input");
            var failContext = await QueryContextAsync(cancellationToken).ConfigureAwait(false);
            return BuildResultWithList(TargetCode.kFAIL, -1, failContext);
        }

        // The current mode is read on its own first so a failed read can be told apart from a
        // failed context query.
        var currentMode = await _performanceModeService.GetCurrentModeAsync(cancellationToken).ConfigureAwait(false);
        if (!currentMode.HasValue)
        {
            Log.Warn("Set performance mode failed: cannot get current mode");
            var failContext = await QueryContextAsync(cancellationToken).ConfigureAwait(false);
            return BuildResultWithList(TargetCode.kFAIL, -1, failContext);
        }

        // Requesting the mode already active replies with status -10 and never calls the service's
        // SetModeAsync.
        if (currentMode.Value == requestedMode)
        {
            Log.Info($"SetPerformanceMode: already in mode {requestedMode}");
            // Passing the known mode as an override saves a second read of the current mode.
            var context = await QueryContextAsync(cancellationToken, currentMode.Value).ConfigureAwait(false);
            return BuildResultWithList(
                TargetCode.kALREADY_IN_CURRENT_MODE,
                -10,
                context,
                currentMode.Value);
        }

        // This context both gates the request and supplies the list for the success reply.
        var contextBeforeSet = await QueryContextAsync(cancellationToken, currentMode.Value).ConfigureAwait(false);
        if (contextBeforeSet is null)
        {
            // Without a context there is no visibility check, so the set is attempted anyway.
            Log.Warn("QueryContextAsync failed, proceeding with mode set anyway");
        }
        else if (!contextBeforeSet.VisibleModes.Contains(requestedMode))
        {
            // Evaluate gives the power-related reason a mode is hidden; a null answer becomes
            // kNOT_SUPPORTED, and the numeric value of the chosen code doubles as the status.
            var visibleCode = PerformanceModePowerConstraint.Evaluate(
                    requestedMode,
                    contextBeforeSet.IsEffectiveAcPower,
                    contextBeforeSet.VisibleModes,
                    contextBeforeSet.ModelSupportedModes)
                ?? TargetCode.kNOT_SUPPORTED;
            Log.Warn(
                $"SetPerformanceMode rejected: mode={requestedMode}, code={visibleCode}, " +
                $"effectiveAc={contextBeforeSet.IsEffectiveAcPower}, " +
                $"rated={contextBeforeSet.IsRatedPowerAdapter?.ToString() ?? "unknown"}, " +
                $"visibleModes={string.Join(",", contextBeforeSet.VisibleModes)}, " +
                $"modelSupported={string.Join(",", contextBeforeSet.ModelSupportedModes)}");
            return BuildResultWithList(visibleCode, (int)visibleCode, contextBeforeSet, currentMode.Value);
        }

        var result = await _performanceModeService.SetModeAsync(requestedMode, cancellationToken).ConfigureAwait(false);
        // Success gives status 0, DecepticonUnavailable gives -11, and any other failure gives -1.
        // The target code then follows from the status: -11 maps to kNOT_SUPPORTED, 0 to kSUCCESS,
        // and anything else to kFAIL.
        var statusCode = result.Succeeded
            ? 0
            : result.Failure == PerformanceModeSetFailure.DecepticonUnavailable
                ? -11
                : -1;
        var targetCode = statusCode == -11
            ? TargetCode.kNOT_SUPPORTED
            : statusCode == 0
                ? TargetCode.kSUCCESS
                : TargetCode.kFAIL;
        // A confirmed switch is reported with the confirmed mode selected in the list captured
        // before the set. Otherwise the reply selects the confirmed mode, or else the prior mode.
        if (result.Succeeded && result.ConfirmedMode.HasValue && contextBeforeSet is not null)
        {
            return new ApplicationSideActionResult(
                targetCode,
                ApplicationSideActionPerformanceResultBuilder.BuildSuccess(
                    contextBeforeSet.VisibleModes,
                    result.ConfirmedMode.Value));
        }

        return BuildResultWithList(targetCode, statusCode, contextBeforeSet, result.ConfirmedMode ?? currentMode.Value);
    }

    /// <summary>
    /// An explicit selectedMode wins over the context's current mode. With no context, or nothing
    /// selected, only the status is sent, in a default payload.
    /// </summary>
    private static ApplicationSideActionResult BuildResultWithList(
        TargetCode targetCode,
        int status,
        PerformanceModeContext? context,
        PerformanceModeValue? selectedMode = null)
    {
        var visibleModes = context?.VisibleModes;
        var selected = selectedMode ?? context?.CurrentMode;
        var inputJson = visibleModes is not null && selected.HasValue
            ? ApplicationSideActionPerformanceResultBuilder.BuildWithStatus(visibleModes, selected.Value, status)
            : ApplicationSideActionPerformanceResultBuilder.BuildDefaultWithStatus(status);
        return new ApplicationSideActionResult(targetCode, inputJson);
    }

    private async Task<PerformanceModeContext?> QueryContextAsync(
        CancellationToken cancellationToken,
        PerformanceModeValue? currentModeOverride = null)
    {
        // A supplied override skips the service read entirely.
        var currentMode = currentModeOverride
            ?? (await _performanceModeService.GetCurrentModeAsync(cancellationToken).ConfigureAwait(false));
        var supportsModernModes = await _performanceModeService.GetModernModesSupportAsync(cancellationToken).ConfigureAwait(false);

        // Local power status is tried first; the service is queried only when it is null, and
        // acSource records which one answered for the log.
        var localAc = _localAcPowerProvider();
        string acSource = "local";
        if (localAc is null)
        {
            localAc = await _performanceModeService.GetAcPowerConnectedAsync(cancellationToken).ConfigureAwait(false);
            acSource = "rpc";
        }

        // Only the current mode and modern-mode support are required; an unknown AC state does not
        // fail the query.
        if (!currentMode.HasValue || !supportsModernModes.HasValue)
        {
            Log.Warn($"Query performance mode context failed: current={currentMode?.ToString() ?? "unknown"}, " +
                $"modern={supportsModernModes?.ToString() ?? "unknown"}, ac={localAc?.ToString() ?? "unknown"}");
            return null;
        }

        // Unknown AC is treated as battery, which narrows the visible list.
        var isAcPower = localAc ?? false;
        if (localAc is null)
        {
            Log.Warn("Ac power status unknown from both local and RPC, fallback to ac=false (battery)");
        }

        var model = PerformanceModeModelProvider.CurrentModel;
        bool? isRatedPowerAdapter = null;
        // The rated-adapter check runs only on AC and only when the mapping says this model needs
        // it; otherwise the value stays null. An unknown answer is treated as rated.
        if (PerformanceModeMapping.RequiresRatedPowerAdapter(model, supportsModernModes.Value) && isAcPower)
        {
            isRatedPowerAdapter = await _performanceModeService.GetRatedPowerAdapterAsync(cancellationToken)
                .ConfigureAwait(false);
            if (isRatedPowerAdapter is null)
            {
                Log.Warn("GetRatedPowerAdapter returned unknown, fallback to rated=true (aligned with 5.0)");
                isRatedPowerAdapter = true;
            }
        }

        // Not-rated AC counts as battery: AC true with rated false gives false, while AC true with
        // rated null or true gives true.
        var effectiveAc = isAcPower && isRatedPowerAdapter != false;
        var visibleModes = PerformanceModeMapping.GetVisibleModes(
            model, supportsModernModes.Value, effectiveAc, isRatedPowerAdapter);
        // This is the union of the list for rated AC and the list for battery, without duplicates.
        // It stands for every mode the model can show under some power state, and Evaluate uses it
        // to tell a mode hidden by power from one the model never offers.
        var candidateModes = PerformanceModeMapping.GetVisibleModes(
            model, supportsModernModes.Value, true, true)
            .Concat(PerformanceModeMapping.GetVisibleModes(model, supportsModernModes.Value, false, null))
            .Distinct()
            .ToArray();

        Log.Info("Query performance mode context: " +
            $"current={currentMode.Value}, model={model ?? "unknown"}, " +
            $"supportsModern={supportsModernModes.Value}, ac={isAcPower}({acSource}), " +
            $"rated=" + (isRatedPowerAdapter?.ToString() ?? "unknown") + ", " +
            $"effectiveAc={effectiveAc}, " +
            $"visibleModes={string.Join(",", visibleModes)}, " +
            $"modelSupported={string.Join(",", candidateModes)}");

        return new PerformanceModeContext(currentMode.Value, visibleModes, candidateModes, effectiveAc, isRatedPowerAdapter);
    }

    /// <summary>
    /// Accepts either a bare JSON string or an object. In an object, "type" is used when it is
    /// present and non-null, and "value" otherwise. A non-string field makes GetValue throw
    /// InvalidOperationException, which is caught and yields false. When false is returned, callers
    /// ignore mode.
    /// </summary>
    private static bool TryParseMode(string inputJson, out PerformanceModeValue mode)
    {
        mode = PerformanceModeValue.Silence;
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return false;
        }

        try
        {
            var node = JsonNode.Parse(inputJson);
            var modeName = node is JsonValue value && value.TryGetValue<string>(out var directValue)
                ? directValue
                : node is JsonObject obj
                    ? obj["type"]?.GetValue<string>() ?? obj["value"]?.GetValue<string>()
                    : null;

            return modeName is not null && ModeNames.TryGetValue(modeName, out mode);
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Snapshot of one context query, shared between the rejection check and the reply built for
    /// it.
    /// </summary>
    private sealed record PerformanceModeContext(
        PerformanceModeValue CurrentMode,
        IReadOnlyList<PerformanceModeValue> VisibleModes,
        IReadOnlyList<PerformanceModeValue> ModelSupportedModes,
        bool IsEffectiveAcPower,
        bool? IsRatedPowerAdapter);
}
