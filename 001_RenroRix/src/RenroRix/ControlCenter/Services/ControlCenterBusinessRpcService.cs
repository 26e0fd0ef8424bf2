using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenroRix.Services.SmartShare;
using RenroRix.Svrc.Business;

namespace RenroRix.ControlCenter.Services;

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
