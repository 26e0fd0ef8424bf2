using System.Text.Json.Nodes;
using RenroRix.Services.SmartShare.Rpc;

namespace RenroRix.Services.SmartShare;

public sealed partial class SmartShareService
{
    private static readonly TimeSpan ConnectionRetryDelay = TimeSpan.FromMilliseconds(200);

    // Event areas that OnCallbackEvent dispatches; the host pushes only subscribed methods.
    private static readonly string[] CallbackSubscriptions =
    [
        "smartshare.connection.event.*", "smartshare.deviceCenter.event.*", "smartshare.devicepin.event.*",
        "smartshare.brivaTro.event.*", "smartshare.hwRadio.event.*", "smartshare.lowPowerNotification.event.*",
        "smartshare.lanvira.event.*", "smartshare.earphone.event.*", "smartshare.deviceInfo.event.*",
        "smartshare.deviceRing.event.*", "smartshare.relayBox.event.*", "smartshare.desktop.event.*",
        "smartshare.netcollab.event.*", "smartshare.padshare.event.*", "smartshare.power.event.*",
        "smartshare.miracast.event.*", "smartshare.telephoneCooperation.event.*",
        "smartshare.cameraCooperation.event.*", "smartshare.handoff.event.*", "smartshare.audioShare.event.*",
        "smartshare.nfcShare.event.*", "smartshare.distributedFile.event.*", "smartshare.firewall.event.*",
        "smartshare.update.event.*", "register_smart_share_service_error"
    ];

    private void ThrowIfConnectionBackoffActive()
    {
        lock (connectionFailureLock)
        {
            if (DateTimeOffset.UtcNow < nextConnectionAttemptUtc)
            {
                throw new InvalidOperationException(
                    $"SmartShare host connection is backing off until {nextConnectionAttemptUtc:O} " +
                    $"after: {lastConnectionFailure}");
            }
        }
    }

    private void RecordConnectionFailure(Exception exception)
    {
        lock (connectionFailureLock)
        {
            lastConnectionFailure = exception.GetType().Name + ": " + AppLog.MaskMessage(exception.Message);
            nextConnectionAttemptUtc = DateTimeOffset.UtcNow + ConnectionFailureBackoff;
        }

        _log.Warn($"SmartShare host connection failed, retry after {ConnectionFailureBackoff.TotalSeconds:0}s: " +
            lastConnectionFailure);
    }

    private void ClearConnectionFailure()
    {
        lock (connectionFailureLock)
        {
            lastConnectionFailure = null;
            nextConnectionAttemptUtc = DateTimeOffset.MinValue;
        }
    }

    /// <summary>Starts the host when needed, then opens its pipe until it answers or the timeout passes.</summary>
    private async Task ConnectWithRetryAsync(string? hostExePath, int timeoutSeconds, CancellationToken cancellationToken)
    {
        TimeSpan timeout = TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds));
        DateTimeOffset deadline = DateTimeOffset.UtcNow + timeout;
        await EnsureHostStartedAsync(hostExePath ?? string.Empty, timeout, cancellationToken).ConfigureAwait(false);

        Exception? lastError = null;
        for (int attempt = 1; ; attempt++)
        {
            TimeSpan remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                throw new TimeoutException(
                    $"LansaRaHost pipe did not answer within {timeout.TotalSeconds:0}s (attempts={attempt - 1})",
                    lastError);
            }

            using CancellationTokenSource attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attemptTimeout.CancelAfter(remaining);
            using UiBusinessRpcClient probe = new();
            try
            {
                await probe.ConnectAsync(attemptTimeout.Token).ConfigureAwait(false);
                _log.Info($"ConnectWithRetryAsync: host pipe answered, attempt={attempt}");
                return;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                lastError = ex;
                _log.Debug($"ConnectWithRetryAsync: attempt {attempt} failed: {ex.GetType().Name}");
            }

            await Task.Delay(ConnectionRetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Serves the callback pipe and registers it with the host (smartshare.callback.register).</summary>
    private async Task RegisterCallbackAsync(CancellationToken cancellationToken)
    {
        CallbackBridge bridge;
        lock (_callbackSync)
        {
            if (callbackBridge is null)
            {
                long generation = _callbackGeneration;
                callbackBridge = new CallbackBridge(eventJson =>
                {
                    // A replaced bridge may still deliver a late event; it no longer speaks for the host.
                    if (Interlocked.Read(ref _callbackGeneration) == generation)
                    {
                        OnCallbackEvent(eventJson);
                    }
                });
                callbackBridge.Start();
            }

            bridge = callbackBridge;
        }

        JsonArray subscriptions = new();
        foreach (string subscription in CallbackSubscriptions)
        {
            subscriptions.Add(subscription);
        }

        JsonObject parameters = new()
        {
            ["clientId"] = bridge.ClientId,
            ["protocol"] = "thrift",
            ["endpoint"] = bridge.Endpoint,
            ["subscriptions"] = subscriptions
        };

        Exception? lastError = null;
        for (int attempt = 1; attempt <= CallbackRegistrationMaxAttempts; attempt++)
        {
            try
            {
                string response = await InvokeViaPool(
                    JsonRpcRequest.Create("smartshare.callback.register", parameters.DeepClone()),
                    cancellationToken).ConfigureAwait(false);
                ThrowIfJsonRpcError("smartshare.callback.register", response);
                if (ParseOkResult(response))
                {
                    _log.Info($"Callback registered: clientId={bridge.ClientId}, endpoint={bridge.Endpoint}, attempt={attempt}");
                    return;
                }

                lastError = new InvalidOperationException("Host rejected callback registration");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastError = ex;
            }

            _log.Warn($"Callback registration attempt {attempt} failed: {AppLog.MaskMessage(lastError.Message)}");
            if (attempt < CallbackRegistrationMaxAttempts)
            {
                await Task.Delay(CallbackRegistrationRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        StopCallbackBridge();
        throw new InvalidOperationException("SmartShare callback registration failed", lastError);
    }

    private void EnsureConnected()
    {
        if (!connected)
        {
            throw new InvalidOperationException(
                "SmartShare host is not connected" +
                (lastConnectionFailure is null ? string.Empty : ": " + lastConnectionFailure));
        }
    }

    /// <summary>One JSON-RPC call to the host through the connection pool, bounded by the RPC timeout.</summary>
    private async Task<string> InvokeViaPool(JsonRpcRequest request, CancellationToken cancellationToken)
    {
        TimeSpan timeout = request.Method == "smartshare.system.disableMiContRuntime"
            ? DisableMiContRuntimeRpcTimeout
            : DefaultRpcTimeout;
        using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            string response = await _pool.InvokeAsync(request, timeoutSource.Token).ConfigureAwait(false);
            LogJsonRpcErrorIfAny(request.Method, response);
            return response;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException($"{request.Method} timed out after {timeout.TotalSeconds:0}s");
        }
    }
}
