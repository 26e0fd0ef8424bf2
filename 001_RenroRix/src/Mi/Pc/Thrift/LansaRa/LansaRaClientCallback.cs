using Thrift.Processor;
using Thrift.Protocol;

namespace Mi.Pc.Thrift.LansaRa;

// service LansaRaClientCallback { void OnJsonEvent(1: string eventJson) }
public partial class LansaRaClientCallback
{
    public interface IAsync
    {
        Task OnJsonEvent(string eventJson, CancellationToken cancellationToken = default);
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
            return ThriftJsonCall.ProcessAsync(input, output, "OnJsonEvent", 1, async args =>
            {
                await _handler.OnJsonEvent(args[0] ?? string.Empty, cancellationToken);
                return null;
            }, cancellationToken);
        }
    }
}
