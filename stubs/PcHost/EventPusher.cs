// Stand-in (PcHost): the callback side of the native hosts. After smartshare.callback.register the host connects
// to the client's endpoint pipe as a Thrift client and calls LansaRaClientCallback.OnJsonEvent with every event
// that the client's subscriptions match (a subscription ending in `*` matches by prefix; none at all matches all).
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Mi.Pc.Thrift.LansaRa;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport;
using Thrift.Transport.Client;

namespace PcHost;

internal sealed class EventPusher : IDisposable
{
    private readonly Dictionary<string, Subscriber> _subscribers = new(StringComparer.Ordinal);

    public void Register(string clientId, string endpoint, IReadOnlyList<string> subscriptions)
    {
        lock (_subscribers)
        {
            if (_subscribers.Remove(clientId, out var old))
            {
                old.Dispose();
            }

            _subscribers[clientId] = new Subscriber(clientId, endpoint, subscriptions);
        }

        Program.Log($"callback registered: client={clientId}, endpoint={endpoint}, subscriptions=[{string.Join(", ", subscriptions)}]");
    }

    public bool Unregister(string clientId)
    {
        Subscriber? subscriber;
        lock (_subscribers)
        {
            _subscribers.Remove(clientId, out subscriber);
        }

        subscriber?.Dispose();
        return subscriber is not null;
    }

    // Queues {"jsonrpc":"2.0","method":…,"params":…} to every matching client; returns how many.
    public int Push(string method, JsonNode? parameters)
    {
        var eventJson = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = method,
            ["params"] = parameters?.DeepClone() ?? new JsonObject()
        }.ToJsonString();
        lock (_subscribers)
        {
            var matching = _subscribers.Values.Where(s => s.Matches(method)).ToList();
            matching.ForEach(s => s.Enqueue(eventJson));
            return matching.Count;
        }
    }

    public void Dispose()
    {
        lock (_subscribers)
        {
            foreach (var subscriber in _subscribers.Values)
            {
                subscriber.Dispose();
            }

            _subscribers.Clear();
        }
    }

    // One client: its events go out in order, one connection, reconnected once when a send fails.
    private sealed class Subscriber : IDisposable
    {
        private const int ConnectTimeoutMilliseconds = 5000;
        private readonly string _clientId;
        private readonly string _endpoint;
        private readonly IReadOnlyList<string> _subscriptions;
        private readonly Channel<string> _queue = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource _cancellation = new();
        private LansaRaClientCallback.Client? _client;

        public Subscriber(string clientId, string endpoint, IReadOnlyList<string> subscriptions)
        {
            _clientId = clientId;
            _endpoint = endpoint;
            _subscriptions = subscriptions;
            _ = Task.Run(PumpAsync);
        }

        public bool Matches(string method) => _subscriptions.Count == 0 || _subscriptions.Any(s =>
            s.EndsWith('*') ? method.StartsWith(s[..^1], StringComparison.Ordinal) : s == method);

        public void Enqueue(string eventJson) => _queue.Writer.TryWrite(eventJson);

        public void Dispose()
        {
            _queue.Writer.TryComplete();
            _cancellation.Cancel();
        }

        private async Task PumpAsync()
        {
            var token = _cancellation.Token;
            try
            {
                await foreach (var eventJson in _queue.Reader.ReadAllAsync(token))
                {
                    for (var attempt = 1; ; attempt++)
                    {
                        try
                        {
                            _client ??= await ConnectAsync(token);
                            await _client.OnJsonEvent(eventJson, token);
                            break;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            CloseClient();
                            if (attempt == 2)
                            {
                                Program.Log($"push to {_clientId} failed, event dropped: {ex.GetType().Name}: {ex.Message}");
                                break;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                CloseClient();
            }
        }

        private async Task<LansaRaClientCallback.Client> ConnectAsync(CancellationToken token)
        {
            var transport = new TBufferedTransport(new TNamedPipeTransport(_endpoint, new TConfiguration(), ConnectTimeoutMilliseconds));
            try
            {
                await transport.OpenAsync(token);
                return new LansaRaClientCallback.Client(new TBinaryProtocol(transport));
            }
            catch
            {
                transport.Dispose();
                throw;
            }
        }

        private void CloseClient()
        {
            try
            {
                _client?.InputProtocol.Transport.Close();
                _client?.Dispose();
            }
            catch
            {
            }

            _client = null;
        }
    }
}
