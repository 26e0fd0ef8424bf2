/*
 * Keeps a cached on/off state for a device's portrait-centering feature in step with a backend RPC
 * service, through one process-wide instance. Get and set calls share a one-slot semaphore, so
 * only one RPC runs at a time, and each call is cut off after five seconds or when the caller's
 * token cancels. Replies are parsed by PortraitCenterProtocol and stored through ApplyState
 * without raising StateChanged. Only pushed callback JSON passed to HandleStateChanged raises the
 * event. Timeouts and other errors come back as result objects, while cancellation requested by
 * the caller still throws.
 */
using System.Linq;
using System.Text.Json;
using RenroRix.Logging;
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

public sealed class PortraitCenterService
{
    private static readonly Lazy<PortraitCenterService> LazyInstance = new(() => new());
    private static readonly RenroRix.AppLogger Log = RenroRix.AppLog.For<PortraitCenterService>();
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(5);

    private readonly ControlCenterBusinessRpcService _businessRpcService;
    /// <summary>
    /// SetStateAsync releases this gate before falling back to GetStateAsync, which waits on it
    /// again; SemaphoreSlim is not reentrant, so holding it across that call would hang.
    /// </summary>
    private readonly SemaphoreSlim _rpcGate = new(1, 1);
    private readonly object _stateSync = new();
    /// <summary>
    /// Stays null until a reply or callback reports a state; it is read and written only under
    /// _stateSync.
    /// </summary>
    private bool? _currentState;

    private PortraitCenterService()
        : this(new ControlCenterBusinessRpcService())
    {
    }

    /// <summary>
    /// Lets a caller supply the RPC service; Instance builds its own through the parameterless
    /// constructor.
    /// </summary>
    internal PortraitCenterService(ControlCenterBusinessRpcService businessRpcService)
    {
        _businessRpcService = businessRpcService;
    }

    public static PortraitCenterService Instance => LazyInstance.Value;

    public event Action<bool>? StateChanged;

    public bool IsSupported =>
        DeviceModelConfig.IsPortraitCenterSupported(PerformanceModeModelProvider.CurrentModel);

    public bool? CurrentState
    {
        get
        {
            lock (_stateSync)
            {
                return _currentState;
            }
        }
    }

    public async Task<PortraitCenterStateResult> GetStateAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await _rpcGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using CancellationTokenSource timeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels on either the caller's token or the five-second limit,
            // whichever comes first.
            timeoutCts.CancelAfter(RpcTimeout);

            PortraitCenterStateResult result = PortraitCenterProtocol.ParseStateResponse(
                await _businessRpcService.InvokeRawAsync(
                    "get_center_portrait",
                    "{}",
                    timeoutCts.Token).ConfigureAwait(false));

            if (result.IsEnabled.HasValue)
            {
                ApplyState(result.IsEnabled.Value, raiseEvent: false);
            }

            Log.Info(
                $"PortraitCenter.GetState supported={result.IsSupported?.ToString() ?? "unknown"}, " +
                $"enabled={result.IsEnabled?.ToString() ?? "unknown"}, " +
                $"error={AppLog.MaskMessage(result.Error ?? string.Empty)}");

            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // If the caller did not request cancellation, it came from the timeout and is reported
            // as "timeout". Caller cancellation matches neither filter and propagates.
            return new PortraitCenterStateResult(null, null, "timeout");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("PortraitCenter.GetState failed: " + AppLog.MaskMessage(ex.Message));
            // The error text is the exception's type name, so callers get a short code rather than
            // the message.
            return new PortraitCenterStateResult(null, null, ex.GetType().Name);
        }
        finally
        {
            _rpcGate.Release();
        }
    }

    public async Task<PortraitCenterSetResult> SetStateAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        await _rpcGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        PortraitCenterSetResult result;
        try
        {
            using CancellationTokenSource timeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(RpcTimeout);

            string responseJson = await _businessRpcService.InvokeRawAsync(
                    "set_center_portrait",
                    JsonSerializer.Serialize(new { on_off = enabled }),
                    timeoutCts.Token).ConfigureAwait(false);

            result = PortraitCenterProtocol.ParseSetResponse(responseJson);

            // The cache changes only when the set succeeded and the reply carries the new state.
            if (result.Success)
            {
                if (result.IsEnabled.HasValue)
                {
                    ApplyState(result.IsEnabled.Value, raiseEvent: false);
                }
            }

            Log.Info(
                $"PortraitCenter.SetState target={enabled}, success={result.Success}, " +
                $"enabled={result.IsEnabled?.ToString() ?? "unknown"}, " +
                $"error={AppLog.MaskMessage(result.Error ?? string.Empty)}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            result = new PortraitCenterSetResult(false, null, "timeout");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("PortraitCenter.SetState failed: " + AppLog.MaskMessage(ex.Message));
            result = new PortraitCenterSetResult(false, null, ex.GetType().Name);
        }
        finally
        {
            _rpcGate.Release();
        }

        // A failed set returns without touching the cache.
        if (!result.Success)
        {
            return result;
        }

        if (!result.IsEnabled.HasValue)
        {
            // A success reply without a state triggers a fresh read. For example, if a set to true
            // succeeds with no state and the read also returns none, the code falls through and
            // both the cache and the result take true.
            PortraitCenterStateResult current = await GetStateAsync(cancellationToken).ConfigureAwait(false);
            if (current.IsEnabled.HasValue)
            {
                // Any error from the read is passed along inside a success result.
                return new PortraitCenterSetResult(true, current.IsEnabled.Value, current.Error);
            }
        }

        ApplyState(result.IsEnabled ?? enabled, raiseEvent: false);
        return result with { IsEnabled = result.IsEnabled ?? enabled };
    }

    public bool HandleStateChanged(string responseJson)
    {
        PortraitCenterStateResult state = PortraitCenterProtocol.ParseStateResponse(responseJson);
        if (!state.IsEnabled.HasValue)
        {
            // An unusable callback returns false and leaves the cache unchanged.
            Log.Warn("PortraitCenter callback ignored: " + AppLog.MaskMessage(state.Error ?? "state not found"));
            return false;
        }

        ApplyState(state.IsEnabled.Value, raiseEvent: true);
        return true;
    }

    private void ApplyState(bool enabled, bool raiseEvent)
    {
        lock (_stateSync)
        {
            _currentState = enabled;
        }

        if (!raiseEvent)
        {
            return;
        }

        // Copying the delegate first keeps a concurrent unsubscribe from nulling it between the
        // check and the calls.
        Action<bool>? handler = StateChanged;
        if (handler is null)
        {
            return;
        }

        // Subscribers are called one by one outside the lock, so a throwing handler is logged and
        // the remaining ones still run.
        foreach (Action<bool> subscriber in handler.GetInvocationList().Cast<Action<bool>>())
        {
            try
            {
                subscriber(enabled);
            }
            catch (Exception ex)
            {
                Log.Warn("PortraitCenter.StateChanged handler failed: " + AppLog.MaskMessage(ex.Message), ex);
            }
        }
    }
}
