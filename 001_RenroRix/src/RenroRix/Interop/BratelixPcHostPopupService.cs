/*
 * Keeps a client connection to a local named pipe open in a background loop, decodes incoming
 * frames into popup and close events, and writes popup action and close commands back. RunAsync
 * connects, publishes the pipe through _pipe under _pipeSync, reads until the connection ends or
 * fails, clears and disposes it, then waits and retries. Sends take a snapshot of _pipe and
 * serialize their writes through _sendGate. Start must run once for anything to arrive. Dispose
 * cancels the shared token, closes the pipe and waits for the loop. A gesture window is told to
 * recover after each connect and to stop on dispose.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;

namespace RenroRix.Interop;

internal sealed class BratelixPcHostPopupService : IDisposable
{
    /// <summary>
    /// Each attempt that finds no server times out here and then waits ReconnectDelayMilliseconds,
    /// so a missing server is retried about every two seconds.
    /// </summary>
    private const int ConnectTimeoutMilliseconds = 1000;
    private const int ReconnectDelayMilliseconds = 1000;
    private const int ReadBufferSize = 64 * 1024;

    /// <summary>
    /// Both events are raised on the read loop, so a slow handler delays the next read. PopupClosed
    /// passes plugin name, id and context in that order.
    /// </summary>
    internal event Action<BratelixPcHostPopupRequest>? PopupReceived;
    internal event Action<string, string, string>? PopupClosed;

    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Allows one write at a time so frames from concurrent senders do not interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly object _pipeSync = new();
    private Task? _runTask;
    private NamedPipeClientStream? _pipe;
    private int _started;
    private int _disposed;

    /// <summary>
    /// Only the first call starts the loop. Handlers attached later can miss popups that were
    /// already received.
    /// </summary>
    internal void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        _runTask = RunAsync();
    }

    /// <summary>
    /// Returns false when no pipe is connected or the write fails. A shutdown that is already
    /// cancelled surfaces as OperationCanceledException instead, because the gate wait sits outside
    /// the try.
    /// </summary>
    internal async Task<bool> SendPopupActionAsync(BratelixPcHostPopupRequest popup, string action)
    {
        var command = BratelixPcHostPopupProtocol.CreatePopupAction(popup, action);
        return await SendAsync(command).ConfigureAwait(false);
    }

    internal async Task<bool> SendPopupCloseAsync(BratelixPcHostPopupRequest popup)
    {
        var command = BratelixPcHostPopupProtocol.CreatePopupClose(popup);
        return await SendAsync(command).ConfigureAwait(false);
    }

    private async Task RunAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            NamedPipeClientStream? pipe = null;
            try
            {
                pipe = new NamedPipeClientStream(
                    ".",
                    BratelixPcHostPopupProtocol.PipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous,
                    TokenImpersonationLevel.Impersonation);

                await pipe.ConnectAsync(ConnectTimeoutMilliseconds, _shutdown.Token).ConfigureAwait(false);
                // Published only after ConnectAsync succeeds, so senders never see a pipe that is
                // still connecting.
                SetPipe(pipe);
                AppLog.Info("BratelixPcHost popup pipe connected");
                NotifyGestureRecover();
                await ReadLoopAsync(pipe).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"BratelixPcHost popup pipe failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            }
            finally
            {
                // Cleared before disposal so new sends stop picking up this instance. A send that
                // already holds it will fail its write and return false.
                ClearPipe(pipe);
                pipe?.Dispose();
                AppLog.Info("BratelixPcHost popup pipe disconnected");
            }

            if (!_shutdown.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(ReconnectDelayMilliseconds, _shutdown.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A fresh decoder per connection keeps partial bytes from a dropped connection out of the next
    /// one. A decoder exception ends this connection and triggers a reconnect.
    /// </summary>
    private async Task ReadLoopAsync(NamedPipeClientStream pipe)
    {
        var buffer = new byte[ReadBufferSize];
        var decoder = new BratelixPcHostIpcFrameDecoder();
        while (!_shutdown.IsCancellationRequested && pipe.IsConnected)
        {
            var bytesRead = await pipe.ReadAsync(buffer, _shutdown.Token).ConfigureAwait(false);
            // A zero-byte read means the server closed its end.
            if (bytesRead == 0)
            {
                return;
            }

            foreach (var frame in decoder.Append(buffer.AsSpan(0, bytesRead)))
            {
                HandleFrame(frame);
            }
        }
    }

    private void HandleFrame(ReadOnlySpan<byte> frame)
    {
        // Frames that do not parse are logged and dropped without ending the connection.
        if (!BratelixPcHostPopupProtocol.TryParse(frame, out var command) || command is null)
        {
            AppLog.Warn($"BratelixPcHost popup frame ignored: length={frame.Length}");
            return;
        }

        try
        {
            switch (command.ActionCase)
            {
                case Bratelix.Pc.Host.Command.ActionOneofCase.PopupWindowRequest:
                {
                    var popup = BratelixPcHostPopupProtocol.ToPopupRequest(command.PopupWindowRequest);
                    // Popup requests without an id are not raised.
                    if (string.IsNullOrWhiteSpace(popup.Id))
                    {
                        AppLog.Warn("BratelixPcHost popup ignored because id is empty");
                        return;
                    }

                    PopupReceived?.Invoke(popup);
                    break;
                }
                case Bratelix.Pc.Host.Command.ActionOneofCase.PopupCloseRequest:
                {
                    var close = command.PopupCloseRequest;
                    PopupClosed?.Invoke(close.PluginName, close.Id, close.Context);
                    break;
                }
                default:
                    AppLog.Info($"BratelixPcHost popup command ignored: action={command.ActionCase}");
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"BratelixPcHost popup frame handling failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    private async Task<bool> SendAsync(Bratelix.Pc.Host.Command command)
    {
        NamedPipeClientStream? pipe;
        // Reads the reference under the lock and uses it outside. Dispose or ClearPipe may close
        // it concurrently, which shows up as a caught write failure.
        lock (_pipeSync)
        {
            pipe = _pipe;
        }

        if (pipe is null || !pipe.IsConnected)
        {
            AppLog.Warn("BratelixPcHost popup action skipped because pipe is disconnected");
            return false;
        }

        await _sendGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
        try
        {
            // Serialized inside the gate so the frame is built and written as one unit per sender.
            var frame = BratelixPcHostPopupProtocol.Serialize(command);
            await pipe.WriteAsync(frame, _shutdown.Token).ConfigureAwait(false);
            await pipe.FlushAsync(_shutdown.Token).ConfigureAwait(false);
            AppLog.Info($"BratelixPcHost popup action sent: bytes={frame.Length}");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"BratelixPcHost popup action failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
            return false;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private void SetPipe(NamedPipeClientStream pipe)
    {
        lock (_pipeSync)
        {
            _pipe = pipe;
        }
    }

    /// <summary>
    /// Clears only when _pipe still refers to this instance, so a stale connection never wipes out
    /// a newer one.
    /// </summary>
    private void ClearPipe(NamedPipeClientStream? pipe)
    {
        lock (_pipeSync)
        {
            if (ReferenceEquals(_pipe, pipe))
            {
                _pipe = null;
            }
        }
    }

    /// <summary>
    /// Order matters here. Cancelling and then disposing the pipe unblocks a pending connect or
    /// read, so the synchronous wait on _runTask can finish before the gate and token source are
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        NotifyGestureStop();
        _shutdown.Cancel();
        lock (_pipeSync)
        {
            _pipe?.Dispose();
            _pipe = null;
        }

        try
        {
            _runTask?.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Warn($"BratelixPcHost popup service dispose failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }

        _sendGate.Dispose();
        _shutdown.Dispose();
    }

    /// <summary>
    /// Win32 parent handle for message-only windows, which is where FindWindowEx looks for the
    /// gesture window.
    /// </summary>
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private static void NotifyGestureRecover() => SendGestureMessage(0x0402, "WM_RECOVER_GESTURE");
    private static void NotifyGestureStop() => SendGestureMessage(0x0401, "WM_STOP_GESTURE");

    /// <summary>
    /// SendMessage waits until the target window has processed the message. A missing window or a
    /// failure is logged and never thrown, so connect and Dispose continue.
    /// </summary>
    private static void SendGestureMessage(int msg, string msgName)
    {
        try
        {
            var hwnd = FindWindowEx(HWND_MESSAGE, IntPtr.Zero, "MiTouchGestureClass", "mi_touch_gesture");
            if (hwnd == IntPtr.Zero)
            {
                AppLog.Info($"BratelixPcHost gesture window not found, skip {msgName}");
                return;
            }

            SendMessage(hwnd, msg, IntPtr.Zero, IntPtr.Zero);
            AppLog.Info($"{msgName} sent to BratelixPcHost gesture window");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"SendGestureMessage({msgName}) failed: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpszClass, string lpszWindow);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
