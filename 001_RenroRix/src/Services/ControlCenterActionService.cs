using RenroRix;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.Interop;
using RenroRix.WebView;

namespace RenroRix.ControlCenter.Services;

public sealed class ControlCenterActionService : IControlCenterActionService
{
    private static readonly AppLogger Log = AppLog.For<ControlCenterActionService>();
    private readonly ExternalAppLauncher _externalAppLauncher;
    private readonly ControlCenterBusinessRpcService _businessRpcService;

    public ControlCenterActionService()
        : this(new ExternalAppLauncher(), new ControlCenterBusinessRpcService())
    {
    }

    internal ControlCenterActionService(ExternalAppLauncher externalAppLauncher, ControlCenterBusinessRpcService businessRpcService)
    {
        _externalAppLauncher = externalAppLauncher;
        _businessRpcService = businessRpcService;
    }

    public Task<bool> OpenBratelixAISearchAsync()
    {
        Log.Info("OpenBratelixAISearch: starting");
        return _externalAppLauncher.OpenBratelixAISearchAsync();
    }

    public Task<bool> OpenElteriaAsync()
    {
        Log.Info("OpenElteria: starting");
        return _externalAppLauncher.OpenElteriaAsync();
    }

    public Task<bool> OpenRecorderAsync()
    {
        Log.Info("OpenRecorder: resolving installed Windows Sound Recorder package");
        return _externalAppLauncher.OpenWindowsSoundRecorderAsync();
    }

    public Task<bool> OpenSystemOptimizationAsync()
    {
        return InvokeBusinessEntryAsync("OpenSystemOptimization", "register_open_system_optimization");
    }

    public Task<bool> OpenPcCleanerAsync()
    {
        Log.Info("OpenPcCleaner: publishing ScanJunkFiles intent");
        if (System.Windows.Application.Current is not App app)
        {
            return Task.FromResult(false);
        }

        return app.OpenMainWindowIntentAsync(WebIntent.ScanJunkFiles);
    }

    public Task<bool> OpenSystemAccelerateAsync()
    {
        return InvokeBusinessEntryAsync("OpenSystemAccelerate", "jump_system_accelerate");
    }

    public Task<bool> OpenEyeProtectionAsync()
    {
        Log.Info("OpenEyeProtection: publishing OpenDisplaySetting intent");
        if (System.Windows.Application.Current is not App app)
        {
            return Task.FromResult(false);
        }

        return app.OpenMainWindowIntentAsync(WebIntent.OpenDisplaySetting);
    }

    public Task<bool> OpenMeetingAssistantAsync()
    {
        Log.Info("OpenMeetingAssistant: publishing meeting assistant intent");
        if (System.Windows.Application.Current is not App app)
        {
            return Task.FromResult(false);
        }

        return app.OpenMainWindowIntentAsync(WebIntent.OpenMeetingAssistant);
    }

    private async Task<bool> InvokeBusinessEntryAsync(string actionName, string method)
    {
        Log.Info($"{actionName}: invoking method={method}");
        var ok = await _businessRpcService.InvokeOkAsync(method).ConfigureAwait(false);
        Log.Info($"{actionName}: ok={ok}");
        return ok;
    }
}

/// <summary>
/// Invokes business control-center RPC entries and returns their raw JSON response body.
/// </summary>
public sealed class ControlCenterBusinessRpcService
{
    private static readonly AppLogger Log = AppLog.For<ControlCenterBusinessRpcService>();
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PcInfoRpcTimeout = TimeSpan.FromMinutes(3);

    public Task<bool> InvokeOkAsync(string method, object? parameters = null)
    {
        return InvokeOkAsync(method, ToJson(parameters));
    }

    public async Task<bool> InvokeOkAsync(string method, string? requestJson)
    {
        var rawResult = await InvokeRawAsync(method, requestJson).ConfigureAwait(false);
        return ControlCenterBusinessRpcResponseParser.IsOkResponse(rawResult);
    }

    public Task<string> InvokeRawAsync(string method, object? parameters = null)
    {
        return InvokeRawAsync(method, ToJson(parameters));
    }

    public async Task<string> InvokeRawAsync(string method, string? requestJson)
    {
        var timeout = SvrcLegacyMethodRegistry.IsPcInfoMethod(method) ? PcInfoRpcTimeout : RpcTimeout;
        using var timeoutCts = new CancellationTokenSource(timeout);
        try
        {
            return await InvokeRawAsync(method, requestJson, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            Log.Warn($"Business RPC timeout: method={method}, " +
                     $"timeoutMs={timeout.TotalMilliseconds:0}");
            return JsonSerializer.Serialize(new
            {
                ok = false,
                method,
                error = "Timeout",
            });
        }
    }

    public async Task<string> InvokeRawAsync(string method, string? requestJson, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new UiBusinessRpcClient("mi_pc_business_thrift");
            return await client.InvokeJsonAsync(method, requestJson, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warn("Business RPC failed: method=" + method + ", error=" + AppLog.MaskMessage(exception.Message));
            return JsonSerializer.Serialize(new
            {
                ok = false,
                method,
                error = exception.GetType().Name,
            });
        }
    }

    private static string ToJson(object? parameters)
    {
        return parameters switch
        {
            null => "{}",
            string value => string.IsNullOrWhiteSpace(value) ? "{}" : value,
            JsonNode node => node.ToJsonString(),
            _ => JsonSerializer.Serialize(parameters),
        };
    }
}
