/*
 * Makes sure only one copy of the app runs per Windows session, and passes a later launch's
 * command line to the copy that is already running. Create tries to take a session-local named
 * mutex, and whether it created the mutex decides IsFirstInstance. The first instance calls
 * StartListening, which runs a background loop that accepts one named-pipe connection at a time
 * and hands each decoded argument array to the callback. A later instance calls
 * ForwardCommandLineAsync to send its arguments as one JSON line, and first lets the primary
 * process take the foreground. Dispose stops the listener and releases the mutex only if this
 * instance owns it.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RenroRix.Interop;

namespace RenroRix;

internal sealed class SingleInstanceManager : IDisposable
{
    /// <summary>
    /// The Local\ prefix puts the mutex in the current session's namespace, so instances running in
    /// other logon sessions do not see each other.
    /// </summary>
    private const string MutexName = @"Local\RenroRix_SingleInstance";
    /// <summary>
    /// The session id in the pipe name matches the session-scoped mutex, so a second instance
    /// reaches only the primary in its own session.
    /// </summary>
    private static readonly string PipeName = $"RenroRix_SingleInstance_Pipe_{Process.GetCurrentProcess().SessionId}";
    /// <summary>
    /// UTF-8 without a byte order mark keeps the line as bare JSON, and the reader also turns off
    /// BOM detection.
    /// </summary>
    private static readonly Encoding PipeEncoding = new UTF8Encoding(false);

    private readonly Mutex _mutex;
    private readonly bool _isFirstInstance;
    private CancellationTokenSource? _listenCts;
    private bool _disposed;

    private SingleInstanceManager(Mutex mutex, bool isFirstInstance)
    {
        _mutex = mutex;
        _isFirstInstance = isFirstInstance;
    }

    public bool IsFirstInstance => _isFirstInstance;

    public static SingleInstanceManager Create()
    {
        // initiallyOwned only grants ownership when createdNew is true; otherwise the existing
        // mutex is opened without being owned, which is why Dispose releases it only for the first
        // instance.
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        AppLog.Info($"SingleInstance mutex createdNew={createdNew}, name={MutexName}");
        return new SingleInstanceManager(mutex, createdNew);
    }

    public void StartListening(Action<string[]> onCommandLine)
    {
        // Only the mutex owner runs a pipe server, and a repeated call is ignored, so at most one
        // listen loop exists.
        if (!_isFirstInstance)
        {
            return;
        }

        if (_listenCts != null)
        {
            return;
        }

        _listenCts = new CancellationTokenSource();
        // The loop runs on the thread pool without being awaited, and the continuation only logs a
        // fault.
        _ = Task.Run(() => ListenLoopAsync(onCommandLine, _listenCts.Token))
            .ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    AppLog.Error("SingleInstance listener task crashed", t.Exception);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
    }

    public async Task ForwardCommandLineAsync(string[] args)
    {
        // A JSON array carries every argument on one line, including arguments with spaces, and
        // JSON escaping keeps any newline inside an argument from splitting the line.
        var payload = JsonSerializer.Serialize(args);
        // Connecting is limited to two seconds; if no server is waiting, the cancellation is
        // logged as a timeout and the method returns without throwing.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            AppLog.Info($"SingleInstance pipe client connecting, pipe={PipeName}");
            await using var client = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.Out,
                PipeOptions.Asynchronous);
            await client.ConnectAsync(cts.Token);
            // This runs after connecting and before writing, so the primary already has foreground
            // permission when it handles the forwarded command line.
            AllowPrimaryInstanceSetForegroundWindow(client);
            await using var writer = new StreamWriter(client, PipeEncoding, 1024, leaveOpen: true)
            {
                AutoFlush = true
            };
            await writer.WriteLineAsync(payload);
            AppLog.Info("SingleInstance pipe client sent command line");
        }
        catch (OperationCanceledException)
        {
            AppLog.Warn($"SingleInstance pipe client timeout, pipe={PipeName}");
        }
        catch (Exception ex)
        {
            AppLog.Warn("SingleInstance pipe client failed", ex);
        }
    }

    private static void AllowPrimaryInstanceSetForegroundWindow(NamedPipeClientStream client)
    {
        try
        {
            // Windows reports the process id of the pipe's server end; if that fails, the last
            // Win32 error is logged and the step is skipped.
            if (!NativeMethods.GetNamedPipeServerProcessId(client.SafePipeHandle, out var primaryProcessId))
            {
                AppLog.Warn(
                    $"SingleInstance foreground permission skipped: " +
                    $"server process unavailable, win32Error={Marshal.GetLastWin32Error()}");
                return;
            }

            // AllowSetForegroundWindow lets that process bring its window to the front, which
            // Windows would otherwise refuse to a process that is not in the foreground.
            var granted = NativeMethods.AllowSetForegroundWindow(primaryProcessId);
            AppLog.Info(
                $"SingleInstance foreground permission: " +
                $"primaryProcessId={primaryProcessId}, granted={granted}");
        }
        catch (Exception ex)
        {
            AppLog.Warn(
                $"SingleInstance foreground permission failed: " +
                $"errorType={ex.GetType().Name}, error={AppLog.MaskMessage(ex.Message)}");
        }
    }

    private static async Task ListenLoopAsync(Action<string[]> onCommandLine, CancellationToken token)
    {
        AppLog.Info($"SingleInstance pipe server start, pipe={PipeName}");
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A new server is created for each connection; with a limit of one server
                    // instance, the previous one is disposed at the end of the iteration before
                    // the next one is created.
                    await using var server = CreatePipeServer();
                    await server.WaitForConnectionAsync(token);

                    using var reader = new StreamReader(server, PipeEncoding, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
                    // Only the first line is read; anything after it is discarded along with the
                    // connection.
                    var payload = await reader.ReadLineAsync();
                    // A client that connects and closes without sending anything, or sends a blank
                    // line, is skipped.
                    if (string.IsNullOrWhiteSpace(payload))
                    {
                        continue;
                    }

                    AppLog.Debug($"SingleInstance pipe server received ({payload.Length} chars)");
                    try
                    {
                        // A JSON "null" deserializes to null and becomes an empty array, so the
                        // callback never receives null.
                        var args = JsonSerializer.Deserialize<string[]>(payload) ?? Array.Empty<string>();
                        // The callback runs on the listener's thread-pool thread, and its
                        // exceptions are caught, so the loop keeps serving.
                        onCommandLine(args);
                    }
                    catch (JsonException ex)
                    {
                        AppLog.Warn($"SingleInstance pipe payload parse failed: {payload}", ex);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn("SingleInstance command callback failed", ex);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException ex)
                {
                    // An IO error caused by cancellation during Dispose ends the loop instead of
                    // starting a retry.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    AppLog.Warn("SingleInstance pipe server IO error, retry later", ex);
                    // The one-second pause keeps a persistent failure from turning into a tight
                    // loop of recreating the server.
                    await DelayBeforeRetryAsync(token);
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    AppLog.Warn("SingleInstance pipe server error, retry later", ex);
                    await DelayBeforeRetryAsync(token);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("SingleInstance pipe server fatal error, listener stopped", ex);
        }

        AppLog.Info("SingleInstance pipe server stopped");
    }

    private static NamedPipeServerStream CreatePipeServer()
    {
        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.In,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 4096,
            outBufferSize: 4096,
            CreateCurrentUserPipeSecurity(),
            HandleInheritability.None);
    }

    private static PipeSecurity CreateCurrentUserPipeSecurity()
    {
        var pipeSecurity = new PipeSecurity();
        // A missing SID throws here; the loop's general handler logs it and retries every second.
        var currentUserSid = WindowsIdentity.GetCurrent().User
                             ?? throw new InvalidOperationException("Current user SID is unavailable.");
        // The current user gets data, attribute and permission-read rights plus CreateNewInstance,
        // which the server needs to create the pipe for each new connection.
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            currentUserSid,
            PipeAccessRights.ReadData
            | PipeAccessRights.WriteData
            | PipeAccessRights.CreateNewInstance
            | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions,
            System.Security.AccessControl.AccessControlType.Allow));
        // SYSTEM and the Administrators group get ReadWrite; no other principal has an entry in
        // this ACL.
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Allow));
        return pipeSecurity;
    }

    private static async Task DelayBeforeRetryAsync(CancellationToken token)
    {
        try
        {
            // Cancellation is swallowed so the calling loop can recheck the token and exit
            // normally.
            await Task.Delay(1000, token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Dispose can be called again without doing anything.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // Cancelling ends WaitForConnectionAsync in the listen loop, which then exits.
            _listenCts?.Cancel();
        }
        catch (Exception ex)
        {
            AppLog.Warn("SingleInstance listener cancel failed", ex);
        }
        finally
        {
            _listenCts?.Dispose();
            _listenCts = null;
        }

        try
        {
            if (_isFirstInstance)
            {
                // Only the owner releases the mutex; a second instance never owned it, so
                // releasing would throw.
                _mutex.ReleaseMutex();
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("SingleInstance mutex release failed", ex);
        }

        // The handle is closed in every case, whether or not the release succeeded.
        _mutex.Dispose();
    }
}
