// Stand-in (PcHost): the client half of LansaRaClientCallback, as the native hosts use it to push events
// to a program's callback pipe (the main program's Thrift/LansaRaClientCallback.cs holds the server half).
using Thrift;
using Thrift.Protocol;
using Thrift.Protocol.Entities;

namespace Mi.Pc.Thrift.LansaRa;

public partial class LansaRaClientCallback
{
    public class Client : TBaseClient, IDisposable
    {
        public Client(TProtocol protocol) : base(protocol, protocol)
        {
        }

        public async Task OnJsonEvent(string eventJson, CancellationToken cancellationToken = default)
        {
            await ThriftJsonCall.WriteCallAsync(OutputProtocol, "OnJsonEvent", TMessageType.Call, SeqId,
                ["eventJson"], [eventJson], cancellationToken);
            await ThriftJsonCall.ReadReplyAsync(InputProtocol, cancellationToken);
        }
    }
}
