/*
 * Runs a named-pipe JSON-RPC control channel that starts, stops and checks an SMB server built
 * with SMBLibrary. StartAsync launches ExecuteAsync, which serves one pipe client at a time:
 * ReadFramesAsync splits the byte stream into frames delimited by 0x02 and 0x03,
 * ExecuteJsonRpcAsync dispatches each request by its method name, and WriteFrameAsync sends back
 * one framed response per request. StartSambaServer turns a JSON config into shares and an NTLM
 * provider, then replaces any running SMBServer. smbServer and isRunning are shared between start,
 * stop and Dispose and are only changed under smbLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using NLog;

using SMBLibrary;
using SMBLibrary.Authentication.GSSAPI;
using SMBLibrary.Authentication.NTLM;
using SMBLibrary.Server;
using SMBLibrary.Win32;

using Utilities;

namespace WelleZa
{
    /// <summary>
    /// SMB file manager
    /// Support SMB1/SMB2 api and LSA api
    /// </summary>
    public class SambaService : IDisposable
    {
        /// <summary>
        /// Name of the pipe that clients open; each loop iteration in ExecuteAsync creates a new
        /// server instance under this name.
        /// </summary>
        private const string PipeName = "60144F21-B64C-43BD-9748-C6C468FC901C";

        private readonly ILogger logger;
        /// <summary>
        /// Current SMB server. Each start replaces it, and StopSambaServer reads it; both do so
        /// under smbLock.
        /// </summary>
        private SMBServer? smbServer;
        /// <summary>
        /// Set only after Start returns and cleared by StopSambaServer, so a repeated stop does
        /// nothing.
        /// </summary>
        private bool isRunning = false;

        /// <summary>
        /// Task of the pipe loop created by StartAsync; StopAsync waits on it.
        /// </summary>
        private Task? _executeTask;
        /// <summary>
        /// Linked to the token given to StartAsync, so either that caller or StopAsync/Dispose can
        /// end the pipe loop.
        /// </summary>
        private CancellationTokenSource? _stoppingCts;
        /// <summary>
        /// Serialises server replacement in StartSambaServer against StopSambaServer, including the
        /// call made from Dispose.
        /// </summary>
        private readonly object smbLock = new object();

        public SambaService(ILogger logger)
        {
            this.logger = logger;
            this.logger.Info("Samba server initialized");
        }

        /// <summary>
        /// Handles one client per iteration: it waits for a connection, serves framed requests
        /// until the client closes or a read fails, then disconnects and loops. Cancellation during
        /// the wait or a read leaves the loop; any other exception is logged, only that connection
        /// is dropped, and the loop goes on to the next client.
        /// </summary>
        protected virtual async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // await using disposes this instance at the end of every iteration, so each client
                // gets a fresh pipe.
                await using NamedPipeServerStream pipe = new(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.WriteThrough | PipeOptions.Asynchronous);
                try
                {
                    logger.Info("Samba pipe server wait for connection...");
                    // Passing the token lets StopAsync end the loop even when no client ever
                    // connects.
                    await pipe.WaitForConnectionAsync(stoppingToken);
                    logger.Info("Samba pipe server accept connection");

                    // Returns when the frame reader ends: on end of stream, an IOException or
                    // cancellation.
                    await ExecuteJsonRpcAsync(pipe, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // 服务停止正常退出
                    break;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error in pipe server connection handling");
                }
                finally
                {
                    try
                    {
                        // Disconnect is only tried on a connected pipe, and any error from it is
                        // swallowed so the loop can continue.
                        if (pipe.IsConnected)
                        {
                            pipe.Disconnect();
                        }
                    }
                    catch { }

                    logger.Info("Samba pipe server disconnected");
                }
            }
        }

        /// <summary>
        /// Each request frame produces exactly one response object with "jsonrpc":"2.0", the id,
        /// and either result or error. For example, {"id":7,"method":"CheckSambaServer"} gives
        /// {"jsonrpc":"2.0","id":7,"result":1}. If the request itself fails to parse, the catch
        /// branch writes the error before any id, so that response has no id.
        /// </summary>
        private async Task ExecuteJsonRpcAsync(Stream pipe, CancellationToken token)
        {
            await foreach (string request in ReadFramesAsync(pipe, token))
            {
                using MemoryStream ms = new();
                using Utf8JsonWriter writer = new(ms);

                writer.WriteStartObject();
                writer.WriteString("jsonrpc", "2.0");

                try
                {
                    logger.Info("Samba pipe server receive request, length=" + request.Length);

                    using JsonDocument doc = JsonDocument.Parse(request);
                    JsonElement root = doc.RootElement;

                    // A missing id, or a number that does not fit in Int32, is answered with id 0.
                    int id = 0;
                    if (root.TryGetProperty("id", out JsonElement idElement))
                    {
                        idElement.TryGetInt32(out id);
                    }
                    writer.WriteNumber("id", id);

                    // A missing method stays empty and falls to the default branch, which answers
                    // Method not found.
                    string method = string.Empty;
                    if (root.TryGetProperty("method", out JsonElement methodElement))
                    {
                        method = methodElement.GetString() ?? string.Empty;
                    }

                    switch (method)
                    {
                        case "StartSambaServer":
                            logger.Info($"case {method}");
                            string param = string.Empty;
                            // params may be a JSON string holding the config, or an object whose
                            // inner "params" member is passed on as raw JSON text. Any other shape
                            // leaves param empty, which StartSambaServer fails to parse, so the
                            // result is -1.
                            if (root.TryGetProperty("params", out JsonElement paramsElement))
                            {
                                if (paramsElement.ValueKind == JsonValueKind.String)
                                {
                                    param = paramsElement.GetString() ?? string.Empty;
                                }
                                else if (paramsElement.ValueKind == JsonValueKind.Object &&
                                        paramsElement.TryGetProperty("params", out JsonElement innerParamsElement))
                                {
                                    param = innerParamsElement.GetRawText();
                                }
                            }

                            var res = StartSambaServer(param);
                            // 0 on success and -1 on any failure inside StartSambaServer.
                            writer.WriteNumber("result", res);
                            break;

                        case "StopSambaServer":
                            StopSambaServer();
                            // Reports null whether or not a server was running.
                            writer.WriteNull("result");
                            break;

                        case "CheckSambaServer":
                            // Always 1: this only shows that the pipe is answering, not whether
                            // the SMB server is running.
                            writer.WriteNumber("result", 1); 
                            break;

                        default:
                            writer.WriteStartObject("error");
                            writer.WriteNumber("code", (int)JsonRpcErrorCode.MethodNotFound);
                            writer.WriteString("message", "Method not found");
                            writer.WriteEndObject();
                            break;
                    }
                }
                catch (JsonException ex)
                {
                    logger.Error(ex, "Samba pipe server JSON parse error");

                    writer.WriteStartObject("error");
                    writer.WriteNumber("code", (int)JsonRpcErrorCode.ParseError);
                    writer.WriteString("message", "Invalid JSON format");
                    writer.WriteEndObject();
                }
                catch (Exception ex)
                {
                    // The exception message is sent back to the client as the error message.
                    logger.Error(ex, "Samba pipe server handle error");

                    writer.WriteStartObject("error");
                    writer.WriteNumber("code", (int)JsonRpcErrorCode.InternalError);
                    writer.WriteString("message", ex.Message);
                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
                // Flushing moves the writer's buffered bytes into ms; without it, ToArray could
                // return an incomplete object.
                writer.Flush();

                string resp = Encoding.UTF8.GetString(ms.ToArray());
                // A write failure propagates to ExecuteAsync, which logs it and drops the
                // connection.
                await WriteFrameAsync(pipe, resp, token);
            }
        }

        #region This block is used to split frames

        /// <summary>
        /// Yields the UTF-8 body of each frame shaped as 0x02, body, 0x03. Bytes outside a frame
        /// are discarded, and an incomplete frame is moved to the start of the buffer so the next
        /// read appends after it. For example, if one read gives "xx", 0x02, "{a}", 0x03, 0x02,
        /// "{b", it yields "{a}" and keeps the 3 bytes 0x02"{b" at index 0 with cachePos = 3.
        /// </summary>
        private async IAsyncEnumerable<string> ReadFramesAsync(
                Stream stream,
                [EnumeratorCancellation] CancellationToken token)
        {
            // Fixed size, so one frame plus any bytes carried over must fit in 16 KB.
            byte[] buffer = new byte[16 * 1024];
            int cachePos = 0;

            while (!token.IsCancellationRequested)
            {
                int count;
                try
                {
                    // Appends after the cachePos bytes already kept from the previous read.
                    count = await stream.ReadAsync(
                        buffer.AsMemory(cachePos),
                        token);
                }
                catch (IOException)
                {
                    // A broken pipe ends the enumeration quietly instead of throwing into the
                    // request loop.
                    break;
                }

                // Zero bytes means the client closed its end.
                if (count == 0)
                {
                    break;
                }

                int totalBytes = cachePos + count;
                int searchPos = 0;

                while (searchPos < totalBytes)
                {
                    // find start byte
                    int startIndex = Array.IndexOf(
                        buffer,
                        (byte)0x02,
                        searchPos,
                        totalBytes - searchPos);

                    // With no start marker left, every remaining byte is dropped, because
                    // searchPos = totalBytes leaves nothing to keep.
                    if (startIndex == -1)
                    {
                        // not find start byte，clean meaningless data
                        searchPos = totalBytes;
                        break;
                    }

                    // find end byte
                    int endIndex = Array.IndexOf(
                        buffer,
                        (byte)0x03,
                        startIndex + 1,
                        totalBytes - startIndex - 1);

                    // The start marker was found but not the end marker, so searchPos stays on the
                    // marker and the partial frame is carried over.
                    if (endIndex == -1)
                    {
                        // end not found，keep in cache
                        searchPos = startIndex;
                        break;
                    }

                    // extract frame body
                    int bodyLen = endIndex - startIndex - 1;
                    // An empty frame (0x02 directly followed by 0x03) is skipped and gets no
                    // response.
                    if (bodyLen > 0)
                    {
                        string json = Encoding.UTF8.GetString(
                            buffer,
                            startIndex + 1,
                            bodyLen);

                        // Enumeration pauses here until the caller has answered, so requests on
                        // one connection are handled strictly in order. The body is decoded before
                        // the pause, so the later buffer shift cannot change it.
                        yield return json;
                    }

                    // continue to search the next
                    searchPos = endIndex + 1;
                }

                // move the rest of data to the beginning of cache
                cachePos = totalBytes - searchPos;
                // When searchPos is 0, the leftover already starts at index 0. Otherwise it is
                // shifted; for example, totalBytes 10 and searchPos 6 move 4 bytes to the front.
                if (cachePos > 0 && searchPos > 0)
                {
                    Buffer.BlockCopy(buffer, searchPos, buffer, 0, cachePos);
                }
            }
        }

        /// <summary>
        /// Sends one frame with a single write followed by a flush. UTF-8 multi-byte sequences use
        /// only bytes of 0x80 and above, and Utf8JsonWriter escapes control characters, so bytes
        /// 0x02 and 0x03 never occur inside a body this class builds.
        /// </summary>
        private async Task WriteFrameAsync(
                Stream stream,
                string resp,
                CancellationToken token = default)
        {
            logger.Info("Samba pipe server send: " + resp);

            byte[] body = Encoding.UTF8.GetBytes(resp);
            byte[] frame = new byte[body.Length + 2];  // + start and end

            frame[0] = 0x02;
            Buffer.BlockCopy(body, 0, frame, 1, body.Length);
            frame[^1] = 0x03;

            await stream.WriteAsync(frame, token);
            await stream.FlushAsync(token);
        }

        #endregion

        /// <summary>
        /// Trim trailing separators from the share path
        /// A disk partition root keeps a trailing separator
        /// </summary>
        private static string GetSambaPath(string path)
        {
            // Path.PathSeparator is the path-list separator (';' on Windows), not the directory
            // separator, so a trailing ';' is trimmed too. For example, "C:\share\" becomes
            // "C:\share".
            string libPath = path.TrimEnd('/', '\\', Path.PathSeparator);
            if (libPath.EndsWith(":")) // Disk partition path add suffix
            {
                // "D:\" is returned unchanged, while "D:" gains a slash and becomes "D:/".
                if (path.EndsWith(Path.PathSeparator) || path.EndsWith('/') || path.EndsWith('\\'))
                {
                    return path;
                }

                return libPath + "/";
            }
            return libPath;            
        }

        /// <summary>
        /// Trims and lower-cases before comparing, so " Yes " and "ON" count as true. Null, blank
        /// or any other text is false.
        /// </summary>
        private bool IsStringTrue(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return false;
            }
            string lowerStr = str.Trim().ToLower();
            return lowerStr == "true" || lowerStr == "yes" || lowerStr == "1" || lowerStr == "on";
        }

        /// <summary>
        /// Reads {"global":{idle, ip, password, port, shared_paths}, "shares":{name:{path, "read
        /// only", browseable}}}, builds the shares and the NTLM provider, then replaces any running
        /// server. Any exception, whether from JSON or from Start, is logged and returned as -1;
        /// success returns 0.
        /// </summary>
        private int StartSambaServer(string param)
        {
            try
            {
                /// For global share config
                int globalIdle = 15;
                string globalIp = string.Empty;
                string globalPassword = string.Empty;
                int globalPort = 445;
                List<string> globalSharedPaths = [];

                /// For individual share config
                SMBShareCollection shares = [];

                JsonDocument doc;
                try
                {
                    // Accepts either a config object or a JSON string that contains the config,
                    // which is parsed a second time.
                    doc = JsonDocument.Parse(param);
                    if (doc.RootElement.ValueKind == JsonValueKind.String)
                    {
                        // If it is a string, this string may contain another JSON string. Based on the log, continue parsing.
                        string? innerJson = doc.RootElement.GetString();
                        doc.Dispose();
                        doc = JsonDocument.Parse(innerJson!);
                    }
                }
                catch
                {
                    using JsonDocument outerDoc = JsonDocument.Parse(param);
                    // Parses param again as an outer JSON string. If this also fails, the
                    // JsonException reaches the outer handler and the method returns -1.
                    doc = JsonDocument.Parse(outerDoc.RootElement.GetString()!);
                }

                // Disposes whichever document was finally assigned to doc.
                using (doc)
                {
                    JsonElement jsonRoot = doc.RootElement;

                    if (jsonRoot.TryGetProperty("global", out JsonElement globalObj))
                    {
                        if (globalObj.TryGetProperty("idle", out JsonElement idleProp))
                        {
                            idleProp.TryGetInt32(out globalIdle);
                        }
                        if (globalObj.TryGetProperty("ip", out JsonElement ipProp) && ipProp.GetString() is string ipStr)
                        {
                            globalIp = string.Empty; // currently just bind to any
                        }
                        if (globalObj.TryGetProperty("password", out JsonElement passwordProp))
                        {
                            globalPassword = passwordProp.GetString() ?? string.Empty;
                        }
                        if (globalObj.TryGetProperty("port", out JsonElement portProp))
                        {
                            portProp.TryGetInt32(out globalPort);
                        }
                        // Non-string array elements are skipped.
                        if (globalObj.TryGetProperty("shared_paths", out JsonElement sharedPathsArr) && sharedPathsArr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (JsonElement pathElem in sharedPathsArr.EnumerateArray())
                            {
                                if (pathElem.GetString() is string pathStr)
                                {
                                    globalSharedPaths.Add(pathStr);
                                }
                            }
                        }
                    }

                    // Each property name becomes the share name that clients see.
                    if (jsonRoot.TryGetProperty("shares", out JsonElement sharesObj) && sharesObj.ValueKind == JsonValueKind.Object)
                    {
                        foreach (JsonProperty shareProp in sharesObj.EnumerateObject())
                        {
                            string shareName = shareProp.Name; // share name to SambaNtServer client
                            JsonElement shareDetail = shareProp.Value;

                            string shareRawPath = shareDetail.TryGetProperty("path", out JsonElement pathProp)
                                ? pathProp.GetString() ?? string.Empty
                                : string.Empty;

                            // A missing "read only" key leaves the share writable.
                            bool readOnly = shareDetail.TryGetProperty("read only", out JsonElement readOnlyProp)
                                && IsStringTrue(readOnlyProp.GetString()!);

                            // A missing key means browseable; a present key must be true-like.
                            bool browseable = !shareDetail.TryGetProperty("browseable", out JsonElement browseableProp)
                                || IsStringTrue(browseableProp.GetString()!); // browseable is default true

                            string realPath = GetSambaPath(shareRawPath);
                            FileSystemShare fsShare = new(
                                shareName,
                                new NTDirectoryFileSystem(realPath)
                            );

                            // set access permission by share policy
                            fsShare.AccessRequested += (s, e) =>
                            {
                                e.Allow = browseable && (!readOnly || e.RequestedAccess == System.IO.FileAccess.Read);
                            };

                            shares.Add(fsShare);
                        }
                    }

                    // Only the single user name in the switch gets a password (the global one).
                    // Every other name gets null from the lookup.
                    GSSProvider securityProvider = new(new IndependentNTLMAuthenticationProvider(userName =>
                        userName switch
                        {
                            "media_rw" => globalPassword,
                            _ => null
                        }));

                    // Stopping the old server, creating the new one and setting isRunning happen
                    // together, so StopSambaServer cannot run in between.
                    lock (smbLock)
                    {
                        if (isRunning && smbServer != null)
                        {
                            smbServer.Stop();
                        }

                        smbServer = new SMBServer(shares, securityProvider);
                        smbServer.LogEntryAdded += SmbServerLogEntryAdded;
                        smbServer.ConnectionRequested += SmbServerConnectionRequested;
                        // support only one ip bind
                        logger.Info("Call sabserver start funciton");
                        // Listens on every local address over direct TCP, with SMB1 disabled and
                        // SMB2/SMB3 enabled. The idle value is in minutes, so the default 15
                        // closes inactive connections after 15 minutes.
                        smbServer.Start(
                            System.Net.IPAddress.Any,
                            SMBTransportType.DirectTCPTransport,
                            globalPort,
                            enableSMB1: false,
                            enableSMB2: true,
                            enableSMB3: true,
                            connectionInactivityTimeout: TimeSpan.FromMinutes(globalIdle)
                        );

                        // Reached only if Start did not throw.
                        isRunning = true;
                    }

                    logger.Info("Samba server started");
                }
                return 0;
            }
            catch (JsonException jsonEx)
            {
                logger.Error("JSON format Error: " + jsonEx.Message);
                return -1; 
            }
            catch (Exception ex)
            {
                logger.Error("Samba server start fail!!! message=" + ex.Message);
                return -1; 
            }
        }

        /// <summary>
        /// Detaches the handlers before stopping, so the stopped server no longer writes to this
        /// logger. A second call finds isRunning false and only logs.
        /// </summary>
        private void StopSambaServer()
        {
            lock (smbLock)
            {
                if (isRunning)
                {
                    isRunning = false;
                    if (smbServer != null)
                    {
                        smbServer.ConnectionRequested -= SmbServerConnectionRequested;
                        smbServer.LogEntryAdded -= SmbServerLogEntryAdded;
                        smbServer.Stop();
                    }
                }
            }
            logger.Info("Samba server stopped");
        }

        private void SmbServerConnectionRequested(object? sender, ConnectionRequestEventArgs e)
        {
            logger.Info($"[Samba] client connection {e.IPEndPoint}");
        }

        /// <summary>
        /// Null entries are ignored. Verbose and unknown severities are logged at Info.
        /// </summary>
        private void SmbServerLogEntryAdded(object? sender, LogEntry? e)
        {
            if (e == null)
            {
                return;
            }
           
            LogLevel logLevel = e.Severity switch
            {
                Severity.Critical => LogLevel.Fatal,
                Severity.Error => LogLevel.Error,
                Severity.Warning => LogLevel.Warn,
                Severity.Information or Severity.Verbose => LogLevel.Info,
                Severity.Debug => LogLevel.Debug,
                Severity.Trace => LogLevel.Trace,
                _ => LogLevel.Info
            };

            // The source is used as a prefix when present, for example "[Samba] SMB2: message".
            string message = string.IsNullOrEmpty(e.Source) ? "[Samba] " + e.Message : "[Samba] " + e.Source + ": " + e.Message;
            logger.Log(logLevel, message);
        }

        public virtual Task ExecuteTask
        {
            // Null until StartAsync has run.
            get { return _executeTask!; }
        }

        /// <summary>
        /// ExecuteAsync runs synchronously until its first pending await. If it has already
        /// completed, for example by faulting, that task is returned so the caller sees the result;
        /// otherwise a completed task is returned and the loop keeps running.
        /// </summary>
        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            _stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _executeTask = ExecuteAsync(_stoppingCts.Token);
            return _executeTask.IsCompleted ? _executeTask : Task.CompletedTask;
        }

        /// <summary>
        /// Cancels the pipe loop, then waits until the loop ends or cancellationToken fires,
        /// whichever comes first. WhenAny does not rethrow a fault from the loop. The SMB server
        /// keeps running; only Dispose stops it.
        /// </summary>
        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_executeTask == null)
            {
                return;
            }

            try
            {
                _stoppingCts!.Cancel();
            }
            finally
            {
                var tcs = new TaskCompletionSource<object>();
                // The registration cancels tcs when the caller's token fires and is removed once
                // the wait ends.
                using var registration = cancellationToken.Register(s => ((TaskCompletionSource<object>)s!).SetCanceled(), tcs);
                await Task.WhenAny(_executeTask, tcs.Task).ConfigureAwait(false);
            }
        }

        public virtual void Dispose()
        {
            // Stops the SMB server first, then signals the pipe loop without waiting for it to
            // finish.
            StopSambaServer();
            _stoppingCts?.Cancel();
        }
    }
}
