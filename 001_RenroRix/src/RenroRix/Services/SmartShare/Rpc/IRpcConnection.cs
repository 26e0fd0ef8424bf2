namespace RenroRix.Services.SmartShare.Rpc;

/// <summary>
///     Represents one in-flight Miracast native LocalAction JSON-RPC connection.
/// </summary>
public interface IRpcConnection : IDisposable
{
    /// <summary>
    /// The interface is IDisposable, so whoever obtains a connection is responsible for disposing
    /// it.
    /// </summary>
    bool IsHealthy { get; }

    Task<string> InvokeAsync(
        JsonRpcRequest request,
        CancellationToken cancellationToken = default);
}
