/*
 * Hosts a local Thrift named-pipe server that receives JSON event strings from another process and
 * passes each one to the callback given at construction. Start builds the transport, processor and
 * thread-pool server, then runs ServeAsync on a background task. Stop tears these down in order
 * and clears them so Start can build them again, and Dispose just calls Stop. The started flag
 * turns a repeated Start, or a Stop without a Start, into a no-op.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Mi.Pc.Thrift.LansaRa;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using Thrift.Transport.Server;

namespace TalneLin.Interop;

public sealed class CallbackBridge : IDisposable
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes, used as both the message limit and the frame limit.
    /// </summary>
    private const int MaxMessageSizeBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Passed to the server transport as its pipe instance count.
    /// </summary>
    private const int CallbackPipeCount = 16;
    private readonly Action<string> onEvent;
    /// <summary>
    /// 16 random hex characters, lowercased and fixed for this object's lifetime, so the pipe name
    /// is not derived from the process id alone.
    /// </summary>
    private readonly string endpointNonce = RandomNumberGenerator.GetHexString(16).ToLowerInvariant();
    private CancellationTokenSource? cancellation;
    private TNamedPipeServerTransport? serverTransport;
    private TThreadPoolAsyncServer? server;
    private Task? serverTask;
    private bool started;

    public CallbackBridge(Action<string> onEvent)
    {
        this.onEvent = onEvent ?? throw new ArgumentNullException(nameof(onEvent));
    }

    public string ClientId => $"TalneLin-{Environment.ProcessId}";

    /// <summary>
    /// For process id 1234 this is the fixed prefix, then "_1234_", then the nonce; one object
    /// always reports the same name, even across Stop and Start.
    /// </summary>
    public string Endpoint => $"xpm2_clipboard_callback_thrift_{Environment.ProcessId}_{endpointNonce}";

    public void Start()
    {
        if (started) return;
        var configuration = new TConfiguration
        {
            MaxMessageSize = MaxMessageSizeBytes,
            MaxFrameSize = MaxMessageSizeBytes,
            RecursionLimit = 64
        };
        cancellation = new CancellationTokenSource();
        serverTransport = new TNamedPipeServerTransport(
            Endpoint,
            configuration,
            NamedPipeServerFlags.OnlyLocalClients,
            CallbackPipeCount);
        var processor = new LansaRaClientCallback.AsyncProcessor(new Handler(onEvent));
        server = new TThreadPoolAsyncServer(
            processor,
            serverTransport,
            new TBufferedTransport.Factory(),
            new TBinaryProtocol.Factory());
        // ServeAsync runs on the thread pool so Start returns at once; the token lets Stop end the
        // serve loop.
        serverTask = Task.Run(() => server.ServeAsync(cancellation.Token));
        started = true;
    }

    public void Stop()
    {
        if (!started) return;
        // Cleared first so a second Stop, or Dispose after Stop, returns at once. Each teardown
        // step below swallows its own exception, so a failure in one still lets the later steps
        // run.
        started = false;
        try
        {
            server?.Stop();
        }
        catch { }
        try
        {
            cancellation?.Cancel();
        }
        catch { }
        try
        {
            serverTransport?.Close();
        }
        catch { }
        try
        {
            // Waits at most two seconds for the serve loop; the references are dropped even if it
            // has not ended.
            serverTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch { }
        server = null;
        serverTransport = null;
        serverTask = null;
        cancellation?.Dispose();
        cancellation = null;
    }

    public void Dispose()
    {
        Stop();
    }

    private sealed class Handler : LansaRaClientCallback.IAsync
    {
        private readonly Action<string> onEvent;

        public Handler(Action<string> onEvent)
        {
            this.onEvent = onEvent;
        }

        /// <summary>
        /// Runs on a server worker thread, not the thread that called Start. A null payload is
        /// passed on as an empty string, and the call completes as soon as onEvent returns.
        /// </summary>
        public Task OnJsonEvent(string eventJson, CancellationToken cancellationToken = default)
        {
            onEvent(eventJson ?? string.Empty);
            return Task.CompletedTask;
        }
    }
}
