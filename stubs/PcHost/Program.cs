// Stand-in (PcHost) for the native SmartShare host LansaRaHost and the PC business service:
//   PcHost <state.json>
// serves xpm2_lansara_host_thrift_v1, mi_pc_business_thrift, mi_pc_iot_thrift and mi_pc_remotecontrol_thrift
// (Thrift UiBusiness.InvokeJson, binary protocol over buffered named-pipe transport), prints `ready` once they
// listen, and reads control lines from stdin: `event <method> <params-json>`, `device <device-json>`.
using Mi.Pc.Thrift.UiBusiness;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using Thrift.Transport.Client;
using Thrift.Transport.Server;

namespace PcHost;

internal static class Program
{
    private const string SmartSharePipe = "xpm2_lansara_host_thrift_v1";
    private static readonly string[] BusinessPipes = ["mi_pc_business_thrift", "mi_pc_iot_thrift", "mi_pc_remotecontrol_thrift"];

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: PcHost <state.json>");
            return 2;
        }

        var state = HostState.Load(args[0]);
        using var pusher = new EventPusher();
        var shutdown = new TaskCompletionSource();
        var dispatcher = new Dispatcher(state, pusher, () => shutdown.TrySetResult());
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            shutdown.TrySetResult();
        };

        var servers = new List<PipeServer> { new(SmartSharePipe, dispatcher.InvokeSmartShare) };
        servers.AddRange(BusinessPipes.Select(pipe => new PipeServer(pipe, (method, json) => dispatcher.InvokeBusiness(pipe, method, json))));
        foreach (var server in servers)
        {
            await server.WaitListeningAsync();
        }

        Console.WriteLine("ready");
        _ = Task.Run(() =>
        {
            while (Console.In.ReadLine() is { } line)
            {
                dispatcher.Control(line);
            }
        });

        await shutdown.Task;
        Log("shutting down");
        await Task.Delay(200); // lets the reply to smartshare.system.shutdown go out
        servers.ForEach(server => server.Stop());
        return 0;
    }

    public static void Log(string message) => Console.Error.WriteLine("[PcHost] " + message);

    // One pipe served with UiBusiness; each InvokeJson(method, json) goes to the handler.
    private sealed class PipeServer : UiBusiness.IAsync
    {
        private const int MaxMessageSizeBytes = 4 * 1024 * 1024;
        private readonly string _pipe;
        private readonly Func<string, string, string> _handler;
        private readonly CancellationTokenSource _cancellation = new();
        private readonly TThreadPoolAsyncServer _server;

        public PipeServer(string pipe, Func<string, string, string> handler)
        {
            _pipe = pipe;
            _handler = handler;
            _server = new TThreadPoolAsyncServer(
                new UiBusiness.AsyncProcessor(this),
                new TNamedPipeServerTransport(pipe, Configuration(), NamedPipeServerFlags.OnlyLocalClients, 16),
                new TBufferedTransport.Factory(),
                new TBinaryProtocol.Factory());
            _ = Task.Run(() => _server.ServeAsync(_cancellation.Token));
        }

        public Task<string> InvokeJson(string method, string json, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(_handler(method, json));
        }

        // Listening once a client can open the pipe.
        public async Task WaitListeningAsync()
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var probe = new TNamedPipeTransport(_pipe, Configuration(), 1000);
                    await probe.OpenAsync(CancellationToken.None);
                    return;
                }
                catch (TTransportException) when (attempt < 100)
                {
                    await Task.Delay(50);
                }
            }
        }

        public void Stop()
        {
            _server.Stop();
            _cancellation.Cancel();
        }

        private static TConfiguration Configuration() => new()
        {
            MaxMessageSize = MaxMessageSizeBytes,
            MaxFrameSize = MaxMessageSizeBytes,
            RecursionLimit = 64
        };
    }
}
