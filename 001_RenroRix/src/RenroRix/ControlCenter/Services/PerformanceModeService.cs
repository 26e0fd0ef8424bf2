using System.Text.Json;
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Performance mode through the business service: reads and sets the work-load mode (a set is confirmed by reading
/// the mode back), the capability and power queries, one RPC at a time through <see cref="PerformanceModeRpcGate"/>.
/// </summary>
public sealed class PerformanceModeService : IPerformanceModeService
{
    private const string GetModeMethod = "get_workLoad_mode";
    private const string SetModeMethod = "set_workLoad_mode";
    private const string GetDecepticonEnableMethod = "get_workLoad_mode_decepticon_enable";
    private const string GetModernModesSupportMethod = "is_support_longbatterylife_and_intelligent";
    private const string GetFirstPowerSaveMethod = "get_first_set_powersave";
    private const string GetAcPowerStatusMethod = "get_ac_power_status";
    private const string GetRatedPowerAdapterMethod = "get_rated_power_adapter";
    private static readonly Lazy<PerformanceModeService> LazyInstance = new(() => new());
    private static readonly AppLogger Log = AppLog.For<PerformanceModeService>();
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(5);

    private readonly ControlCenterBusinessRpcService _businessRpcService;
    private readonly object _stateSync = new();
    private PerformanceModeValue? _lastMode;
    private bool? _lastAcPowerConnected;

    private PerformanceModeService()
        : this(new ControlCenterBusinessRpcService())
    {
    }

    internal PerformanceModeService(ControlCenterBusinessRpcService businessRpcService)
    {
        _businessRpcService = businessRpcService;
    }

    public static PerformanceModeService Instance => LazyInstance.Value;

    public event Action<PerformanceModeValue>? ModeChanged;

    public event Action<bool>? AcPowerChanged;

    /// <summary>The last answer of the modern-modes query, or null before one arrived.</summary>
    public bool? CachedSupportsModernModes { get; private set; }

    public async Task<PerformanceModeValue?> GetCurrentModeAsync(CancellationToken cancellationToken = default)
    {
        var response = await InvokeAsync(GetModeMethod, "{}", cancellationToken).ConfigureAwait(false);
        if (!PerformanceModeProtocol.TryParseMode(response, out var mode))
        {
            Log.Warn("GetCurrentMode: no mode in response " + AppLog.MaskMessage(response));
            return null;
        }

        ApplyMode(mode);
        return mode;
    }

    public async Task<bool?> GetModernModesSupportAsync(CancellationToken cancellationToken = default)
    {
        var response = await InvokeAsync(GetModernModesSupportMethod, "{}", cancellationToken).ConfigureAwait(false);
        if (!PerformanceModeProtocol.TryParseModernModesSupported(response, out var supported))
        {
            return null;
        }

        CachedSupportsModernModes = supported;
        return supported;
    }

    public async Task<bool?> GetRatedPowerAdapterAsync(CancellationToken cancellationToken = default)
    {
        var response = await InvokeAsync(GetRatedPowerAdapterMethod, "{}", cancellationToken).ConfigureAwait(false);
        return PerformanceModeProtocol.TryParseRatedPowerAdapter(response, out var rated) ? rated : null;
    }

    public async Task<bool?> GetFirstPowerSaveAsync(CancellationToken cancellationToken = default)
    {
        var response = await InvokeAsync(GetFirstPowerSaveMethod, "{}", cancellationToken).ConfigureAwait(false);
        return PerformanceModeProtocol.TryParseFirstPowerSave(response, out var isFirst) ? isFirst : null;
    }

    public async Task<bool?> GetAcPowerConnectedAsync(CancellationToken cancellationToken = default)
    {
        var response = await InvokeAsync(GetAcPowerStatusMethod, "{}", cancellationToken).ConfigureAwait(false);
        if (!PerformanceModeProtocol.TryParseAcPowerConnected(response, out var connected))
        {
            return null;
        }

        bool changed;
        lock (_stateSync)
        {
            changed = _lastAcPowerConnected is { } previous && previous != connected;
            _lastAcPowerConnected = connected;
        }

        if (changed)
        {
            AcPowerChanged?.Invoke(connected);
        }

        return connected;
    }

    public async Task<PerformanceModeSetResult> SetModeAsync(
        PerformanceModeValue mode,
        CancellationToken cancellationToken = default)
    {
        if (mode == PerformanceModeValue.Decepticon)
        {
            var enableResponse = await InvokeAsync(GetDecepticonEnableMethod, "{}", cancellationToken).ConfigureAwait(false);
            if (!PerformanceModeProtocol.TryParseDecepticonEnabled(enableResponse, out var enabled))
            {
                return Failed(mode, PerformanceModeSetFailure.ServiceUnavailable);
            }

            if (!enabled)
            {
                return Failed(mode, PerformanceModeSetFailure.DecepticonUnavailable);
            }
        }

        var request = JsonSerializer.Serialize(new { mode = (int)mode });
        var setResponse = await InvokeAsync(SetModeMethod, request, cancellationToken).ConfigureAwait(false);
        if (!PerformanceModeProtocol.TryParseSetSucceeded(setResponse, out var succeeded))
        {
            return Failed(mode, PerformanceModeSetFailure.ServiceUnavailable);
        }

        if (!succeeded)
        {
            return Failed(mode, PerformanceModeSetFailure.SetRejected);
        }

        var confirmed = await GetCurrentModeAsync(cancellationToken).ConfigureAwait(false);
        if (confirmed != mode)
        {
            Log.Warn($"SetMode: not confirmed, requested={mode}, current={confirmed?.ToString() ?? "unknown"}");
            return new PerformanceModeSetResult(false, confirmed, PerformanceModeSetFailure.VerificationFailed);
        }

        Log.Info($"SetMode: switched to {mode}");
        return new PerformanceModeSetResult(true, confirmed, PerformanceModeSetFailure.None);
    }

    private static PerformanceModeSetResult Failed(PerformanceModeValue mode, PerformanceModeSetFailure failure)
    {
        Log.Warn($"SetMode: failed, requested={mode}, failure={failure}");
        return new PerformanceModeSetResult(false, null, failure);
    }

    private void ApplyMode(PerformanceModeValue mode)
    {
        lock (_stateSync)
        {
            if (_lastMode == mode)
            {
                return;
            }

            _lastMode = mode;
        }

        ModeChanged?.Invoke(mode);
    }

    private async Task<string> InvokeAsync(string method, string requestJson, CancellationToken cancellationToken)
    {
        await PerformanceModeRpcGate.Instance.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RpcTimeout);
            return await _businessRpcService.InvokeRawAsync(method, requestJson, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            Log.Warn($"Performance mode RPC timeout: method={method}");
            return string.Empty;
        }
        finally
        {
            PerformanceModeRpcGate.Instance.Release();
        }
    }
}
