using Thrift;
using Thrift.Protocol;
using Thrift.Protocol.Entities;

namespace Mi.Pc.Thrift.UiBusiness;

// service UiBusiness { string InvokeJson(1: string method, 2: string json) }
public partial class UiBusiness
{
    public class Client : TBaseClient, IDisposable
    {
        public Client(TProtocol protocol) : base(protocol, protocol)
        {
        }

        public async Task<string> InvokeJson(string method, string json, CancellationToken cancellationToken = default)
        {
            await send_InvokeJson(method, json, cancellationToken);
            return await ThriftJsonCall.ReadReplyAsync(InputProtocol, cancellationToken)
                ?? throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, "InvokeJson failed: unknown result");
        }

        public Task send_InvokeJson(string method, string json, CancellationToken cancellationToken = default)
        {
            return ThriftJsonCall.WriteCallAsync(OutputProtocol, "InvokeJson", TMessageType.Call, SeqId,
                ["method", "json"], [method, json], cancellationToken);
        }
    }
}
