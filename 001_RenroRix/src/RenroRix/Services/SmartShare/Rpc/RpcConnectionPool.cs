namespace RenroRix.Services.SmartShare.Rpc;

/// <summary>
///     JSON-RPC calls to the SmartShare host over one kept-open Thrift pipe, one call at a time;
///     a broken connection is dropped and opened again by the next call.
/// </summary>
public sealed class RpcConnectionPool : IRpcConnectionPool
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _pipeName;
    private UiBusinessRpcClient? _client;
    private bool _disposed;

    public RpcConnectionPool(string pipeName = "xpm2_lansara_host_thrift_v1")
    {
        _pipeName = pipeName;
    }

    public async Task<string> InvokeAsync(JsonRpcRequest request, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _client ??= new UiBusinessRpcClient(_pipeName);
            try
            {
                return await _client.InvokeAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                _client.Dispose();
                _client = null;
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _gate.Wait();
        try
        {
            _disposed = true;
            _client?.Dispose();
            _client = null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
