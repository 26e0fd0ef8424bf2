namespace RenroRix.Services.SmartShare.Rpc;

/// <summary>
///     Miracast-owned Unix socket JSON-RPC client contract.
/// </summary>
public interface IRpcConnectionPool : IDisposable
{
    /// <summary>
    /// Returns the raw response string, and parsing it and checking it for errors falls to the
    /// caller.
    /// </summary>
    Task<string> InvokeAsync(
        JsonRpcRequest request,
        CancellationToken cancellationToken = default);
}
