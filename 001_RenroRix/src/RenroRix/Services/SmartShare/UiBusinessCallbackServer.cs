using System.Security.Cryptography;
using Mi.Pc.Thrift;
using Mi.Pc.Thrift.LansaRa;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using Thrift.Transport.Server;

namespace RenroRix.Services.SmartShare;

/// <summary>
///     Thrift pipe that a host connects to as a client to push its JSON events (LansaRaClientCallback.OnJsonEvent).
/// </summary>
public class UiBusinessCallbackServer : IDisposable
{
    private const int MaxMessageSizeBytes = 4 * 1024 * 1024;
    private const int CallbackPipeCount = 16;
    protected static readonly string EndpointNonce = RandomNumberGenerator.GetHexString(16).ToLowerInvariant();
    private static readonly AppLogger _log = AppLog.For<UiBusinessCallbackServer>();
    private readonly Action<string> _onEvent;
    private CancellationTokenSource? _cancellation;
    private TNamedPipeServerTransport? _serverTransport;
    private TThreadPoolAsyncServer? _server;
    private Task? _serverTask;

    public UiBusinessCallbackServer(Action<string> onEvent, string? endpoint = null)
    {
        _onEvent = onEvent ?? throw new ArgumentNullException(nameof(onEvent));
        Endpoint = endpoint ?? $"{ThriftEndpoints.UiBusinessCallbackPipePrefix}{Environment.ProcessId}_{EndpointNonce}";
    }

    public string Endpoint { get; }

    public bool IsStarted => _server is not null;

    public void Start()
    {
        if (_server is not null) return;
        var configuration = new TConfiguration
        {
            MaxMessageSize = MaxMessageSizeBytes,
            MaxFrameSize = MaxMessageSizeBytes,
            RecursionLimit = 64
        };
        _cancellation = new CancellationTokenSource();
        _serverTransport = new TNamedPipeServerTransport(
            Endpoint,
            configuration,
            NamedPipeServerFlags.OnlyLocalClients,
            CallbackPipeCount);
        _server = new TThreadPoolAsyncServer(
            new LansaRaClientCallback.AsyncProcessor(new Handler(_onEvent)),
            _serverTransport,
            new TBufferedTransport.Factory(),
            new TBinaryProtocol.Factory());
        var server = _server;
        var token = _cancellation.Token;
        _serverTask = Task.Run(() => server.ServeAsync(token));
        _log.Info($"Callback server started: endpoint={Endpoint}");
    }

    public void Stop()
    {
        if (_server is null) return;
        try { _server.Stop(); } catch { }
        try { _cancellation?.Cancel(); } catch { }
        try { _serverTransport?.Close(); } catch { }
        try { _serverTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _server = null;
        _serverTransport = null;
        _serverTask = null;
        _cancellation?.Dispose();
        _cancellation = null;
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    private sealed class Handler : LansaRaClientCallback.IAsync
    {
        private readonly Action<string> _onEvent;

        public Handler(Action<string> onEvent)
        {
            _onEvent = onEvent;
        }

        public Task OnJsonEvent(string eventJson, CancellationToken cancellationToken = default)
        {
            _onEvent(eventJson ?? string.Empty);
            return Task.CompletedTask;
        }
    }
}
