// Stand-in (PcHost): the server half of the UiBusiness service that the native hosts serve
// (the main program's Thrift/UiBusiness.cs holds the client half).
using Thrift.Processor;
using Thrift.Protocol;

namespace Mi.Pc.Thrift.UiBusiness;

public partial class UiBusiness
{
    public interface IAsync
    {
        Task<string> InvokeJson(string method, string json, CancellationToken cancellationToken = default);
    }

    public class AsyncProcessor : ITAsyncProcessor
    {
        private readonly IAsync _handler;

        public AsyncProcessor(IAsync handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public Task<bool> ProcessAsync(TProtocol input, TProtocol output, CancellationToken cancellationToken)
        {
            return ThriftJsonCall.ProcessAsync(input, output, "InvokeJson", 2, async args =>
                await _handler.InvokeJson(args[0] ?? string.Empty, args[1] ?? string.Empty, cancellationToken),
                cancellationToken);
        }
    }
}
