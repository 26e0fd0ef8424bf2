/*
 * Talks to a local Thrift service over a named pipe, sending JSON-RPC style string requests
 * through a UiBusiness client and returning the response text. OpenTransport or OpenTransportAsync
 * creates the transport and client lazily as a pair and reuses them while the transport is open.
 * After a failure, Disconnect clears both together, so the next call builds a fresh connection.
 * Synchronous calls block on the async Thrift client through InvokeWithRetry. Async calls open the
 * transport and wrap retriable failures in IOException. After Dispose, Connect and Invoke calls
 * throw ObjectDisposedException.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Mi.Pc.Thrift.UiBusiness;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport;
using RenroRix.Interop.Rpc;

namespace RenroRix.Services.SmartShare;

public sealed class UiBusinessRpcClient : IDisposable
{
    private const string PipeName = "xpm2_lansara_host_thrift_v1";
    private const int PipeTimeoutMilliseconds = 30000;
    private const int BufferSizeBytes = 16 * 1024;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes. CreateClient uses this value as both the message size cap
    /// and the frame size cap.
    /// </summary>
    private const int MaxMessageSizeBytes = 4 * 1024 * 1024;

    private static readonly RenroRix.AppLogger _log = RenroRix.AppLog.For<UiBusinessRpcClient>();

    /// <summary>
    /// Used only as a diagnostic probe after a canceled open. SetLastError lets GetLastWin32Error
    /// read the failure code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WaitNamedPipe(string lpNamedPipeName, uint nTimeOut);

    private readonly string pipeName;
    /// <summary>
    /// transport and client are set and cleared together. Code that runs after a successful open
    /// relies on client being non-null.
    /// </summary>
    private TBufferedTransport? transport;
    private UiBusiness.Client? client;
    private bool disposed;

    public UiBusinessRpcClient(string pipeName = PipeName)
    {
        this.pipeName = pipeName;
    }

    /// <summary>
    /// Stacks the pipe transport, a 16 KiB buffer, the binary protocol and the generated client.
    /// Only the buffered transport is returned with the client; it is used to open, check and close
    /// the connection.
    /// </summary>
    private (TBufferedTransport Transport, UiBusiness.Client Client) CreateClient()
    {
        var configuration = new TConfiguration
        {
            MaxMessageSize = MaxMessageSizeBytes,
            MaxFrameSize = MaxMessageSizeBytes,
            RecursionLimit = 64
        };

        var innerTransport = new AsyncNamedPipeTransport(pipeName, configuration, PipeTimeoutMilliseconds);
        var bufferedTransport = new TBufferedTransport(innerTransport, BufferSizeBytes);
        var protocol = new TBinaryProtocol(bufferedTransport);
        var rpcClient = new UiBusiness.Client(protocol);
        return (bufferedTransport, rpcClient);
    }

    public void Connect()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        try
        {
            // OpenTransport already disconnects on failure. The second Disconnect here finds the
            // fields null and returns at once.
            OpenTransport();
        }
        catch (Exception)
        {
            Disconnect();
            throw;
        }
    }

    public void Disconnect()
    {
        // The fields are cleared before closing, so the instance is ready to reconnect even if
        // Close throws something other than the caught exception.
        var localTransport = transport;
        transport = null;
        client = null;

        if (localTransport == null)
        {
            return;
        }

        try
        {
            localTransport.Close();
        }
        catch (NullReferenceException)
        {
        }
        finally
        {
            localTransport.Dispose();
        }
    }

    public string InvokeJson(string method, string requestJson)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentNullException.ThrowIfNull(requestJson);

        // Blocks the calling thread until the async Thrift call completes. InvokeWithRetry opens
        // the transport first, so client is non-null when this runs.
        return InvokeWithRetry(() => client!.InvokeJson(method, requestJson, CancellationToken.None).GetAwaiter().GetResult());
    }

    public string Invoke(JsonRpcRequest request)
    {
        // The request is serialized and sent under the fixed Thrift method name "Invoke".
        return InvokeJson("Invoke", request.ToJsonString());
    }

    public Task<string> InvokeAsync(JsonRpcRequest request, CancellationToken cancellationToken = default)
    {
        return InvokeJsonAsync("Invoke", request.ToJsonString(), cancellationToken);
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        try
        {
            await OpenTransportAsync(cancellationToken, "connect").ConfigureAwait(false);
        }
        catch
        {
            Disconnect();
            throw;
        }
    }

    public async Task<string> InvokeJsonAsync(string method, string requestJson, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentNullException.ThrowIfNull(requestJson);

        try
        {
            await OpenTransportAsync(cancellationToken, method).ConfigureAwait(false);
            var invokeElapsed = Stopwatch.StartNew();
            var result = await client!.InvokeJson(method, requestJson, cancellationToken).ConfigureAwait(false);
            _log.Info($"SmartShare pipe invoke completed: method={method}, elapsed_ms={invokeElapsed.ElapsedMilliseconds}");
            return result;
        }
        catch (Exception ex) when (IsRetriable(ex))
        {
            Disconnect();
            throw new IOException("Thrift RPC call failed", ex);
        }
    }

    public void Shutdown()
    {
        // The reply string is discarded. A retriable failure still surfaces as IOException from
        // InvokeWithRetry.
        _ = Invoke(JsonRpcRequest.Create("smartshare.system.shutdown"));
    }

    public static void SendShutdownRequestWithoutWaiting()
    {
        // Runs on the thread pool with its own client on the default pipe. Every exception is
        // swallowed, so callers never see the outcome.
        _ = Task.Run(async () =>
        {
            try
            {
                using var shutdownClient = new UiBusinessRpcClient();
                await shutdownClient.ConnectAsync().ConfigureAwait(false);
                // send_InvokeJson writes the request without reading a reply. The task ends once
                // the request is sent, and the using block then closes the pipe.
                await shutdownClient.client!.send_InvokeJson(
                    "Invoke",
                    JsonRpcRequest.Create("smartshare.system.shutdown").ToJsonString(),
                    CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // disposed is set only after Disconnect. Repeated Dispose calls return early.
        Disconnect();
        disposed = true;
        GC.SuppressFinalize(this);
    }

    private void OpenTransport()
    {
        if (transport is null || client is null)
        {
            var pair = CreateClient();
            transport = pair.Transport;
            client = pair.Client;
        }

        // An open transport is reused as is. Reconnection happens only after a failure has cleared
        // the fields through Disconnect.
        if (transport.IsOpen)
        {
            return;
        }

        try
        {
            transport.OpenAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            Disconnect();
            throw;
        }
    }

    private async Task OpenTransportAsync(CancellationToken cancellationToken, string method)
    {
        var createdNewClient = false;
        if (transport is null || client is null)
        {
            var pair = CreateClient();
            transport = pair.Transport;
            client = pair.Client;
            createdNewClient = true;
        }

        if (transport.IsOpen)
        {
            _log.Info($"SmartShare pipe already open: method={method}, pipe={pipeName}");
            return;
        }

        var openElapsed = Stopwatch.StartNew();
        _log.Info(
            $"SmartShare pipe open start: method={method}, pipe={pipeName}, " +
            $"transport_source={(createdNewClient ? "created" : "reused")}, " +
            $"pipe_timeout_ms={PipeTimeoutMilliseconds}");
        try
        {
            await transport.OpenAsync(cancellationToken).ConfigureAwait(false);
            _log.Info(
                $"SmartShare pipe open completed: method={method}, pipe={pipeName}, " +
                $"elapsed_ms={openElapsed.ElapsedMilliseconds}");
        }
        catch (OperationCanceledException ex)
        {
            // A zero timeout makes WaitNamedPipe return at once. The result and the Win32 error
            // code, which is 0 when the probe succeeded, only go into the log to show whether the
            // pipe was available after cancellation.
            var waiterDetected = WaitNamedPipe(@"\\.\pipe\" + pipeName, 0);
            var probeError = waiterDetected ? 0 : Marshal.GetLastWin32Error();
            _log.Warn(
                ex,
                $"SmartShare pipe open canceled: method={method}, pipe={pipeName}, " +
                $"elapsed_ms={openElapsed.ElapsedMilliseconds}, " +
                $"cancellation_requested={cancellationToken.IsCancellationRequested}, " +
                $"post_cancel_probe_available={waiterDetected}, post_cancel_probe_error={probeError}");
            Disconnect();
            throw;
        }
        catch (Exception ex)
        {
            _log.Warn(ex, $"SmartShare pipe open failed: method={method}, pipe={pipeName}, " +
                         $"elapsed_ms={openElapsed.ElapsedMilliseconds}, exception={ex.GetType().Name}");
            Disconnect();
            throw;
        }
    }

    /// <summary>
    /// With the default maxAttempts of 1, a retriable failure disconnects and throws IOException
    /// immediately. With more attempts, the delay grows by 100 ms per attempt up to 1000 ms; for
    /// example, 100, 200 and then 300 ms before attempts 2 to 4.
    /// </summary>
    private T InvokeWithRetry<T>(Func<T> invoker, int maxAttempts = 1)
    {
        Exception? lastException = null;
        var attempts = Math.Max(1, maxAttempts);
        for (var attempt = 1; attempt <= attempts; attempt += 1)
        {
            try
            {
                OpenTransport();
                return invoker();
            }
            catch (Exception ex) when (IsRetriable(ex))
            {
                lastException = ex;
                Disconnect();

                if (attempt == attempts)
                {
                    break;
                }

                Thread.Sleep(Math.Min(100 * attempt, 1000));
            }
        }

        throw new IOException("Thrift RPC call failed", lastException);
    }

    /// <summary>
    /// Decides which failures cause a disconnect and become IOException in InvokeWithRetry and
    /// InvokeJsonAsync. Any other exception propagates unchanged.
    /// </summary>
    private static bool IsRetriable(Exception ex)
    {
        return ex is TTransportException or TException or IOException;
    }
}
