using Thrift;
using Thrift.Transport.Client;

namespace RenroRix.Interop.Rpc;

// Client end of a host's Thrift pipe: Thrift's named-pipe transport, connecting asynchronously within the timeout.
public sealed class AsyncNamedPipeTransport : TNamedPipeTransport
{
    public AsyncNamedPipeTransport(string pipeName, TConfiguration configuration, int timeoutMilliseconds)
        : base(pipeName, configuration, timeoutMilliseconds)
    {
    }
}
