/*
 * Talks to a SmartShare host over a Thrift named pipe: each JSON-RPC 2.0 request is wrapped in one
 * Thrift InvokeJson call, and the replies are reduced to booleans. Every public command builds a
 * params JSON and goes through InvokeAsyncCore. InvokeAsyncCore runs calls one at a time under a
 * one-slot semaphore, opens the transport lazily, and before most calls registers a callback
 * endpoint once per connection. Pushes from the host arrive as JSON text in HandleCallbackEvent,
 * which dispatches them by method name to the public events. Any failed call tears the connection
 * down, so the next call reconnects and registers again.
 */
namespace TalneLin.Interop;

using Mi.Pc.Thrift.UiBusiness;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport;
using Thrift.Transport.Client;
using Thrift.Transport.Server;
using TalneLin.Helper;
using TalneLin.Models;

/// <summary>
/// SmartShare clipboardSync RPC client — 通过 Thrift 命名管道收发 JSON-RPC 消息。
/// </summary>
internal sealed class SmartShareRpcClient : ISmartShareRpcClient, IDisposable
{
    /// <summary>
    /// Pipe the Thrift transport connects to; PipeTimeoutMs is handed to the same transport when it
    /// is created.
    /// </summary>
    private const string PipeName = "xpm2_lansara_host_thrift_v1";
    private const int PipeTimeoutMs = 30000;
    private const int BufferSizeBytes = 16384;
    /// <summary>
    /// 4 MiB (4 × 1024 × 1024), used in CreateClient as both the message-size and the frame-size
    /// limit.
    /// </summary>
    private const int MaxMessageSizeBytes = 4194304;

    /// <summary>
    /// One budget per call that covers connecting, callback registration and the request itself;
    /// time spent waiting on _rpcGate is not counted.
    /// </summary>
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Transport and client are created together and cleared together; when both are null, the next
    /// call builds a fresh pair.
    /// </summary>
    private TBufferedTransport? _transport;
    private Mi.Pc.Thrift.UiBusiness.UiBusiness.Client? _client;
    /// <summary>
    /// Created lazily on the first registration and kept across reconnects, so the same ClientId
    /// and Endpoint are registered again after a drop; only Dispose releases it.
    /// </summary>
    private CallbackBridge? _callbackBridge;
    /// <summary>
    /// True once the host has accepted the registration on the current connection;
    /// DisconnectTransport resets it.
    /// </summary>
    private bool _callbackRegistered;
    private bool _disposed;
    /// <summary>
    /// Lets one RPC run at a time. It guards _transport, _client and _callbackRegistered, which
    /// InvokeAsyncCore reads and replaces while holding it.
    /// </summary>
    private readonly SemaphoreSlim _rpcGate = new(1, 1);

    public SmartShareRpcClient() { }

    private (TBufferedTransport Transport, Mi.Pc.Thrift.UiBusiness.UiBusiness.Client Client) CreateClient()
    {
        // Both size limits use the 4 MiB constant; RecursionLimit caps nesting depth while Thrift
        // decodes.
        var configuration = new TConfiguration
        {
            MaxMessageSize = MaxMessageSizeBytes,
            MaxFrameSize = MaxMessageSizeBytes,
            RecursionLimit = 64
        };

        // The layers are pipe, then a 16 KiB buffer, then the binary protocol, then the generated
        // client. The buffered layer is returned as the transport because opening, IsOpen and
        // closing are all driven through it.
        var pipeTransport = new TNamedPipeTransport(PipeName, configuration, PipeTimeoutMs);
        var transport = new TBufferedTransport(pipeTransport, BufferSizeBytes);
        var protocol = new TBinaryProtocol(transport);
        var client = new Mi.Pc.Thrift.UiBusiness.UiBusiness.Client(protocol);
        return (transport, client);
    }

    /// <summary>
    /// 获取剪贴板共享开关状态。
    /// Method: smartshare.relayBox.clipboardSync.getSwitch
    /// </summary>
    public async Task<bool> GetSwitchAsync()
    {
        // Uses ParseEnabledResult, not ParseOkResult. A result of {"enabled":true} gives true; an
        // absent or unreadable enabled, or the {} returned for a JSON-RPC error, gives false.
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.getSwitch", "{}");
        return ParseEnabledResult(resultJson);
    }

    /// <summary>
    /// 设置剪贴板共享开关。
    /// Method: smartshare.relayBox.clipboardSync.setSwitch
    /// </summary>
    public async Task<bool> SetSwitchAsync(bool enable)
    {
        // Anonymous-type property names are serialised as written, so enable = true becomes
        // {"enable":true}.
        var paramsJson = JsonSerializer.Serialize(new { enable });
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.setSwitch", paramsJson);
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 通知 SmartShare 本机完成本地复制。
    /// Method: smartshare.relayBox.clipboardSync.startCopy
    /// </summary>
    public async Task<bool> StartCopyAsync(int seqId, string deviceId)
    {
        var paramsJson = BuildSeqDeviceParams(seqId, deviceId);
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.startCopy", paramsJson);
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 请求 SmartShare 从源端取内容并写入本地剪贴板。
    /// Method: smartshare.relayBox.clipboardSync.startPaste
    /// </summary>
    public async Task<bool> StartPasteAsync(int seqId, string deviceId, string? pasteTraceId = null)
    {
        var paramsJson = BuildSeqDeviceParams(seqId, deviceId);
        var trace = FormatPasteTraceId(pasteTraceId);
        LogHelper.Info(
            nameof(SmartShareRpcClient),
            $"StartPasteAsync requested, pasteTraceId:{trace}, seqId:{seqId}, " +
            $"deviceId:{LogHelper.MaskDeviceId(deviceId)}");
        // Calls the core directly only to pass the trace id into its log lines; callback
        // registration still runs, as it does through InvokeAsync.
        var resultJson = await InvokeAsyncCore(
            "smartshare.relayBox.clipboardSync.startPaste",
            paramsJson,
            registerCallback: true,
            pasteTraceId: trace);
        var ok = ParseOkResult(resultJson);
        LogHelper.Info(
            nameof(SmartShareRpcClient),
            $"StartPasteAsync completed, pasteTraceId:{trace}, seqId:{seqId}, " +
            $"deviceId:{LogHelper.MaskDeviceId(deviceId)}, ok:{ok}");
        return ok;
    }

    /// <summary>
    /// 取消远端背景传输中的粘贴。
    /// Method: smartshare.relayBox.clipboardSync.cancelPaste
    /// </summary>
    public async Task<bool> CancelPasteAsync()
    {
        // Sends an empty params object; the reply is judged by ParseOkResult like the other
        // commands.
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.cancelPaste", "{}");
        return ParseOkResult(resultJson);
    }

    private static string BuildSeqDeviceParams(int seqId, string deviceId)
    {
        // Both spellings of each key are sent: seqId 5 with deviceId "d1" gives
        // {"seq":5,"seq_id":5,"device":"d1","device_id":"d1"}.
        return JsonSerializer.Serialize(new
        {
            seq = seqId,
            seq_id = seqId,
            device = deviceId,
            device_id = deviceId
        });
    }

    /// <summary>
    /// 请求 SmartShare 弹出历史剪贴板数据列表。
    /// Method: smartshare.relayBox.clipboardSync.showClipboardList
    /// </summary>
    public async Task<bool> ShowClipboardListAsync(bool open = true)
    {
        var paramsJson = JsonSerializer.Serialize(new { open });
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.showClipboardList", paramsJson);
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 删除历史面板中的某条项。
    /// Method: smartshare.relayBox.clipboardSync.deleteListItem
    /// </summary>
    public async Task<bool> DeleteListItemAsync(int seqId, string deviceId)
    {
        var paramsJson = BuildSeqDeviceParams(seqId, deviceId);
        // Passes registerCallback false, so this call does not register the callback endpoint,
        // even on a freshly opened connection.
        var resultJson = await InvokeAsyncCore(
            "smartshare.relayBox.clipboardSync.deleteListItem",
            paramsJson,
            registerCallback: false);
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 用 SmartShare 默认程序打开远端 URL 条目。
    /// Method: smartshare.relayBox.clipboardSync.openRemoteUrl
    /// </summary>
    public async Task<bool> OpenRemoteUrlAsync(int seqId, string deviceId)
    {
        var paramsJson = BuildSeqDeviceParams(seqId, deviceId);
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.openRemoteUrl", paramsJson);
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 本地复制时上报剪贴板数据。
    /// Method: smartshare.relayBox.clipboardSync.setClipboardData
    /// </summary>
    public async Task<bool> SetClipboardDataAsync(
        int eventId, string deviceId, string deviceName, string fileName, int source, bool cutoff, bool p2p)
    {
        // Keys are the parameter names as written, for example
        // {"eventId":3,"deviceId":"d1",...,"p2p":false}.
        var paramsJson = JsonSerializer.Serialize(new
        {
            eventId, deviceId, deviceName, fileName, source, cutoff, p2p
        });
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.setClipboardData", paramsJson);
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 停止接收远端流式文件。
    /// Method: smartshare.relayBox.clipboardSync.stopReceiveFile
    /// </summary>
    public async Task<bool> StopReceiveFileAsync()
    {
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.stopReceiveFile", "{}");
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 通知 SmartShare 隐藏剪贴板页面顶部提示。
    /// Method: smartshare.relayBox.clipboardSync.disableTip
    /// </summary>
    public async Task<bool> DisableTipAsync()
    {
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.disableTip", "{}");
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 上报通道错误码。
    /// Method: smartshare.relayBox.clipboardSync.channelError
    /// </summary>
    public async Task<bool> ChannelErrorAsync(int errorCode)
    {
        // The error code is sent under the snake_case key error_type.
        var paramsJson = JsonSerializer.Serialize(new { error_type = errorCode });
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.channelError", paramsJson);
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 上报对应 seqId 的数据同步结果。
    /// Method: smartshare.relayBox.clipboardSync.dataSyncNotify
    /// </summary>
    public async Task<bool> DataSyncNotifyAsync(int actionResult, int errorType, int seqId, string deviceId)
    {
        // seqId and deviceId are each sent twice, under camelCase and snake_case keys, next to
        // actionResult and errorType.
        var paramsJson = JsonSerializer.Serialize(new
        {
            actionResult,
            errorType,
            seqId,
            seq_id = seqId,
            deviceId,
            device_id = deviceId
        });
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.dataSyncNotify", paramsJson);
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// 请求显示冲突提示 Toast。
    /// Method: smartshare.relayBox.clipboardSync.conflictToastTip
    /// </summary>
    public async Task<bool> ConflictToastTipAsync(int eventId, string deviceId)
    {
        var paramsJson = JsonSerializer.Serialize(new { eventId, deviceId });
        var resultJson = await InvokeAsync("smartshare.relayBox.clipboardSync.conflictToastTip", paramsJson);
        return ParseOkResult(resultJson);
    }

    /// <summary>
    /// clipboardSync 事件。
    /// Method: smartshare.relayBox.event.clipboardSync
    /// </summary>
    public event Action<ClipboardSyncEventArgs>? ClipboardSyncEvent;

    /// <summary>
    /// 剪贴板消息通知，传递 params 的原始 JSON 文本。
    /// Method: smartshare.relayBox.event.showClipBoardMsg
    /// </summary>
    public event Action<string>? ShowClipboardMessage;

    /// <summary>
    /// 远端可见数据列表变化。
    /// Method: smartshare.relayBox.clipboardSync.thumbnailDataList
    /// 每 item 含 deviceType / source / thumbnailData。
    /// </summary>
    public event Action<List<ThumbnailData>>? RemoteClipboardListChanged;

    /// <summary>
    /// 数据传输进度回调。
    /// Method: smartshare.relayBox.clipboardSync.transferProgress
    /// </summary>
    public event Action<TransferProgressEventArgs>? TransferProgress;

    /// <summary>Method: smartshare.relayBox.clipboardSync.popUpDialog</summary>
    public event Action<ClipboardDialogEventArgs>? PopUpDialog;

    /// <summary>Method: smartshare.relayBox.clipboardSync.closeDialog</summary>
    public event Action<int>? CloseDialog;

    /// <summary>
    /// 收到的 requestResult。
    /// Method: smartshare.relayBox.clipboardSync.requestResult
    /// </summary>
    public event Action<RequestResultEventArgs>? RequestResult;

    /// <summary>Method: smartshare.relayBox.clipboardSync.showClipboardWindow</summary>
    public event Action? ShowClipboardWindow;

    internal void HandleCallbackEvent(string eventJson)
    {
        try
        {
            // The document is disposed when this method returns. Every branch therefore copies
            // values into strings, numbers or new argument objects before raising an event, and no
            // JsonElement reaches a subscriber.
            using var doc = JsonDocument.Parse(eventJson);
            // GetProperty throws when method is missing; the catch below logs that and no event is
            // raised.
            var method = doc.RootElement.GetProperty("method").GetString();
            // When params is absent this is an undefined element, and any read from it throws; the
            // exception lands in this method's catch or in HandleThumbnailDataList's catch.
            var paramsObj = doc.RootElement.TryGetProperty("params", out var p) ? p : default;

            // Two event names are matched exactly. The rest are matched by case-insensitive
            // suffix, so any prefix in front of, say, clipboardSync.transferProgress is accepted.
            switch (method)
            {
                case "smartshare.relayBox.event.clipboardSync":
                    HandleClipboardSyncEvent(paramsObj);
                    break;
                case "smartshare.relayBox.event.showClipBoardMsg":
                    // Subscribers get the params value as raw JSON text, not parsed.
                    ShowClipboardMessage?.Invoke(paramsObj.GetRawText());
                    break;
                default:
                    if (method is null)
                    {
                        break;
                    }

                    if (method is not null && method.EndsWith("clipboardSync.thumbnailDataList", StringComparison.OrdinalIgnoreCase))
                    {
                        HandleThumbnailDataList(paramsObj);
                    }
                    else if (method is not null && method.EndsWith("clipboardSync.transferProgress", StringComparison.OrdinalIgnoreCase))
                    {
                        // A missing eventId, totalSize or currentSize reads as 0.
                        TransferProgress?.Invoke(new TransferProgressEventArgs
                        {
                            EventId = ReadInt(paramsObj, "eventId"),
                            TotalSize = ReadLong(paramsObj, "totalSize"),
                            CurrentSize = ReadLong(paramsObj, "currentSize")
                        });
                    }
                    else if (method is not null && method.EndsWith("clipboardSync.popUpDialog", StringComparison.OrdinalIgnoreCase))
                    {
                        PopUpDialog?.Invoke(new ClipboardDialogEventArgs
                        {
                            EventId = ReadInt(paramsObj, "eventId"),
                            DeviceId = ReadString(paramsObj, "deviceId"),
                            DeviceName = ReadString(paramsObj, "deviceName"),
                            FileName = ReadString(paramsObj, "fileName")
                        });
                    }
                    else if (method is not null && method.EndsWith("clipboardSync.closeDialog", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the integer type field is passed on.
                        CloseDialog?.Invoke(ReadInt(paramsObj, "type"));
                    }
                    else if (method is not null && method.EndsWith("clipboardSync.requestResult", StringComparison.OrdinalIgnoreCase))
                    {
                        RequestResult?.Invoke(new RequestResultEventArgs
                        {
                            SeqId = ReadInt(paramsObj, "seqId"),
                            DeviceId = ReadString(paramsObj, "deviceId"),
                            ErrorType = ReadInt(paramsObj, "errorType")
                        });
                    }
                    else if (method is not null && method.EndsWith("clipboardSync.showClipboardWindow", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowClipboardWindow?.Invoke();
                    }
                    else
                    {
                        // Unrecognised methods are logged at debug level and dropped without
                        // raising any event.
                        LogHelper.Debug(nameof(SmartShareRpcClient), "Unknown callback: " + method);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown by event subscribers also end up here, because every Invoke runs
            // inside this try.
            LogHelper.Error(nameof(SmartShareRpcClient), "Handle callback failed: " + LogHelper.MaskMessage(ex.Message));
        }
    }

    /// <summary>
    /// Absent keys fall back to an empty string or 0, and ErrorType to null. A key that holds the
    /// wrong JSON kind throws from GetString, GetInt32 or GetInt64, and HandleCallbackEvent's catch
    /// logs it.
    /// </summary>
    private void HandleClipboardSyncEvent(JsonElement paramsObj)
    {
        // params = { event_type, device_name, device_id, seq_id, total_len, transferred_len[, error_type] }
        var eventArgs = new ClipboardSyncEventArgs
        {
            EventType = paramsObj.TryGetProperty("event_type", out var et) ? et.GetString() ?? "" : "",
            DeviceName = paramsObj.TryGetProperty("device_name", out var dn) ? dn.GetString() ?? "" : "",
            DeviceId = paramsObj.TryGetProperty("device_id", out var did) ? did.GetString() ?? "" : "",
            SeqId = paramsObj.TryGetProperty("seq_id", out var sid) ? sid.GetInt32() : 0,
            TotalLength = paramsObj.TryGetProperty("total_len", out var tl) ? tl.GetInt64() : 0,
            TransferredLength = paramsObj.TryGetProperty("transferred_len", out var trl) ? trl.GetInt64() : 0,
            ErrorType = paramsObj.TryGetProperty("error_type", out var er) ? er.GetString() : null
        };
        ClipboardSyncEvent?.Invoke(eventArgs);
    }

    private void HandleThumbnailDataList(JsonElement paramsObj)
    {
        try
        {
            // A missing list only logs a warning; RemoteClipboardListChanged is not raised, so
            // subscribers keep whatever list they had.
            if (!paramsObj.TryGetProperty("list", out var listElement))
            {
                LogHelper.Warn(nameof(SmartShareRpcClient), "thumbnailDataList: missing 'list' property");
                return;
            }

            // The list is built completely before the event fires; an exception on any item aborts
            // the whole list and nothing is raised.
            var thumbnailList = new List<ThumbnailData>();

            // Log all keys of first item for debugging
            if (listElement.GetArrayLength() > 0)
            {
                var firstItem = listElement[0];
                LogHelper.Debug(nameof(SmartShareRpcClient),
                    $"thumbnailDataList first item keys: [{string.Join(", ", firstItem.EnumerateObject().Select(p => p.Name))}], count={listElement.GetArrayLength()}");
            }

            // list item 含 deviceType + source + thumbnailData
            foreach (var item in listElement.EnumerateArray())
            {
                var seqId = ReadInt(item, "seqId");
                var deviceId = ReadString(item, "deviceId");
                var deviceName = ReadString(item, "deviceName");
                // A missing deviceType reads as 0 in ReadEnumOrDefault, so the fallback is used
                // only when the number read is not a defined member.
                var deviceType = ReadEnumOrDefault<ClipboardSyncDataSource>(item, "deviceType", ClipboardSyncDataSource.PC);
                var source = ReadEnumOrDefault<CopySource>(item, "source", CopySource.REMOTE_DATA);

                var thumbnailData = new ThumbnailData
                {
                    SeqId = seqId,
                    DeviceId = deviceId,
                    DeviceName = deviceName,
                    Type = deviceType,
                    Source = source
                };

                // An item without thumbnailData gets no entries added; a present value that is not
                // an array throws from EnumerateArray.
                if (item.TryGetProperty("thumbnailData", out var arrayEl))
                {
                    foreach (var td in arrayEl.EnumerateArray())
                    {
                        // isCompleteData counts as false when absent but throws if present and not
                        // a boolean. dataSize goes through ReadUInt64Safe, so a negative or
                        // non-numeric size becomes 0 instead of throwing.
                        thumbnailData.ThumbnailDataList.Add(new ClipboardThumbnailData
                        {
                            DataType = ReadEnumOrDefault<ThumbnailDataType>(td, "dataType", ThumbnailDataType.Thumbnail_TEXT),
                            FileName = ReadString(td, "fileName"),
                            TransferData = ReadString(td, "transferData"),
                            IsCompleteData = td.TryGetProperty("isCompleteData", out var icd) && icd.GetBoolean(),
                            DataSize = ReadUInt64Safe(td, "dataSize")
                        });
                    }
                }
                thumbnailList.Add(thumbnailData);
            }

            // These log lines mask the device name and record only the length of TransferData, not
            // its contents.
            LogHelper.Info(nameof(SmartShareRpcClient), $"thumbnailDataList: {thumbnailList.Count} items");
            foreach (var item in thumbnailList)
            {
                LogHelper.Debug(nameof(SmartShareRpcClient),
                    $"  item: seqId={item.SeqId}, type={item.Type}, source={item.Source}, deviceName={LogHelper.MaskMessage(item.DeviceName)}");
                foreach (var thumb in item.ThumbnailDataList)
                {
                    LogHelper.Debug(nameof(SmartShareRpcClient),
                        $"    thumb: dataType={thumb.DataType}, isComplete={thumb.IsCompleteData}, dataLen={thumb.TransferData?.Length ?? 0}");
                }
            }

            RemoteClipboardListChanged?.Invoke(thumbnailList);
        }
        catch (Exception ex)
        {
            LogHelper.Error(nameof(SmartShareRpcClient), "HandleThumbnailDataList failed: " + LogHelper.MaskMessage(ex.Message));
        }
    }

    /// <summary>
    /// These readers return an empty string or 0 for a missing property, but throw on a wrong JSON
    /// kind or an out-of-range number; callers depend on an outer catch for that.
    /// </summary>
    private static string ReadString(JsonElement el, string name) => el.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
    private static int ReadInt(JsonElement el, string name) => el.TryGetProperty(name, out var v) ? v.GetInt32() : 0;
    private static long ReadLong(JsonElement el, string name) => el.TryGetProperty(name, out var v) ? v.GetInt64() : 0L;
    /// <summary>
    /// Unlike ReadInt and ReadLong, this reader does not throw. A missing field gives 0 silently; a
    /// string, negative or fractional value logs a warning and gives 0.
    /// </summary>
    private static ulong ReadUInt64Safe(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
        {
            return 0;
        }

        try
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out var value))
            {
                return value;
            }

            LogHelper.Warn(nameof(SmartShareRpcClient), "Invalid unsigned field: " + name);
        }
        catch (Exception ex)
        {
            LogHelper.Warn(nameof(SmartShareRpcClient), "Read unsigned field failed: " + name + ", ex=" + LogHelper.MaskMessage(ex.Message));
        }

        return 0;
    }

    private async Task RegisterCallbackAsync(CancellationToken cancellationToken)
    {
        // Runs inside InvokeAsyncCore while _rpcGate is held, so checking and setting the flag
        // cannot race another call.
        if (_callbackRegistered)
        {
            return;
        }

        if (_callbackBridge is null)
        {
            // HandleCallbackEvent becomes the sink for incoming pushes; Start runs before the
            // bridge's ClientId and Endpoint are sent to the host.
            _callbackBridge = new CallbackBridge(HandleCallbackEvent);
            _callbackBridge.Start();
        }

        // params.subscriptions 为 JSON 数组
        var subscriptionsArray = new JsonArray
        {
            "smartshare.relayBox.event.*"
        };

        // The single wildcard entry goes out as a JSON array under subscriptions, together with
        // the bridge's ClientId, the protocol name and its Endpoint.
        var registerParams = new JsonObject
        {
            ["clientId"] = _callbackBridge.ClientId,
            ["protocol"] = "thrift",
            ["endpoint"] = _callbackBridge.Endpoint,
            ["subscriptions"] = subscriptionsArray
        };

        // Uses InvokeJsonRpcAsync rather than InvokeAsyncCore, because the gate is already held
        // and SemaphoreSlim is not re-entrant.
        var resultJson = await InvokeJsonRpcAsync(
            "smartshare.callback.register",
            registerParams,
            cancellationToken).ConfigureAwait(false);
        // ParseOkResult unwraps the envelope's result member itself. A rejection throws, so
        // InvokeAsyncCore disconnects and the caller's own request is never sent.
        if (!ParseOkResult(resultJson))
        {
            LogHelper.Warn(nameof(SmartShareRpcClient), "Callback registration rejected by host");
            throw new InvalidOperationException("Host rejected callback registration");
        }

        // Set only after the host accepts, so a failed registration is tried again on the next
        // call.
        _callbackRegistered = true;
        LogHelper.Info(nameof(SmartShareRpcClient), "Callback registered: " + _callbackBridge.ClientId);
    }

    public Task<string> InvokeAsync(string method, string paramsJson)
    {
        // Public entry used by every command that registers the callback before sending.
        return InvokeAsyncCore(method, paramsJson, registerCallback: true);
    }

    private async Task<string> InvokeAsyncCore(
        string method,
        string paramsJson,
        bool registerCallback,
        string? pasteTraceId = null)
    {
        // Checked before waiting and again after the gate is acquired, because Dispose can run
        // while this call is queued.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The wait has no timeout or token; the 8-second budget starts only once the gate is held.
        await _rpcGate.WaitAsync().ConfigureAwait(false);

        // Declared outside the try so the failure log can show the request, or an empty string if
        // the failure came before the request was built.
        var requestJson = string.Empty;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using var timeoutCts = new CancellationTokenSource(RpcTimeout);
            var cancellationToken = timeoutCts.Token;

            await EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
            if (registerCallback)
            {
                await RegisterCallbackAsync(cancellationToken).ConfigureAwait(false);
            }

            // Params text that parses to JSON null becomes an empty object. Text that is not valid
            // JSON throws here and, like any failure in this try, drops the connection. The id is
            // always 1, since only one call is in flight at a time.
            var requestObject = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = method,
                ["params"] = JsonNode.Parse(paramsJson) ?? new JsonObject(),
                ["id"] = 1
            };
            requestJson = requestObject.ToJsonString();
            LogHelper.Info(
                nameof(SmartShareRpcClient),
                $"SmartShare RPC request: pasteTraceId:{FormatPasteTraceId(pasteTraceId)}, " +
                $"method={method}, request={RenroRix.Logging.RpcLogSanitizer.Sanitize(requestJson)}");
            // The whole JSON-RPC request travels as one string argument of the Thrift InvokeJson
            // call with method name "Invoke"; the reply is again a JSON-RPC envelope.
            var resultJson = await _client!.InvokeJson("Invoke", requestJson, cancellationToken).ConfigureAwait(false);
            LogHelper.Info(
                nameof(SmartShareRpcClient),
                $"SmartShare RPC response: pasteTraceId:{FormatPasteTraceId(pasteTraceId)}, " +
                $"method={method}, elapsed={sw.ElapsedMilliseconds}ms, {SummarizeResponseForLog(resultJson)}");
            // Three outcomes. A result member returns only that member's raw JSON, whether ok or
            // not. An error member is logged and {} is returned, which the Parse helpers turn into
            // false. Anything else returns the full reply unchanged. Example:
            // {"jsonrpc":"2.0","result":{"ok":true},"id":1} returns {"ok":true}.
            using var document = JsonDocument.Parse(resultJson);

            // 成功 { jsonrpc, result, id }，失败 { jsonrpc, error: {code,message}, id }
            if (document.RootElement.TryGetProperty("result", out var resultElement))
            {
                // ok=false is only logged here; the caller's parse helper decides what the call
                // means.
                var ok = resultElement.TryGetProperty("ok", out var okEl) &&
                         TryReadBoolean(okEl, out var b) && b;
                if (!ok)
                {
                    LogHelper.Warn(
                        nameof(SmartShareRpcClient),
                        $"InvokeAsync({method}) failed, pasteTraceId:{FormatPasteTraceId(pasteTraceId)}, " +
                        $"ok=false, {SummarizeResponseForLog(resultElement.GetRawText())}");
                }
                else
                {
                    LogHelper.Debug(
                        nameof(SmartShareRpcClient),
                        $"InvokeAsync({method}) ok={ok}, pasteTraceId:{FormatPasteTraceId(pasteTraceId)}");
                }
                return resultElement.GetRawText();
            }

            if (document.RootElement.TryGetProperty("error", out var errorElement))
            {
                var code = errorElement.TryGetProperty("code", out var cEl) && cEl.TryGetInt32(out var c) ? c : 0;
                var message = errorElement.TryGetProperty("message", out var mEl) ? mEl.GetString() : string.Empty;
                LogHelper.Warn(
                    nameof(SmartShareRpcClient),
                    $"SmartShare RPC JSON-RPC error: pasteTraceId:{FormatPasteTraceId(pasteTraceId)}, " +
                    $"method={method}, code={code}, message={RenroRix.Logging.RpcLogSanitizer.Redact(message)}, " +
                    $"{SummarizeResponseForLog(resultJson)}");
                return "{}";
            }

            return resultJson;
        }
        catch (Exception ex)
        {
            // Any exception, including the timeout's cancellation or a rejected registration,
            // discards the transport and client and resets registration, so the next call
            // reconnects from scratch. The exception is rethrown after logging.
            DisconnectTransport();
            LogHelper.Error(
                nameof(SmartShareRpcClient),
                $"SmartShare RPC failed: pasteTraceId:{FormatPasteTraceId(pasteTraceId)}, method={method}, " +
                $"elapsed={sw.ElapsedMilliseconds}ms, request={RenroRix.Logging.RpcLogSanitizer.Sanitize(requestJson)}, " +
                $"error={ex.GetType().Name}: {RenroRix.Logging.RpcLogSanitizer.Redact(ex.Message)}");
            throw;
        }
        finally
        {
            // Released on every path, including after DisconnectTransport has run.
            _rpcGate.Release();
        }
    }

    /// <summary>
    /// Sends a ready-built params object without taking the gate or connecting. It assumes the
    /// caller holds _rpcGate and has already connected, as RegisterCallbackAsync does inside
    /// InvokeAsyncCore. It returns the full envelope, not just the result.
    /// </summary>
    private async Task<string> InvokeJsonRpcAsync(string method, JsonObject parameters, CancellationToken cancellationToken)
    {
        var requestObject = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = method,
            ["params"] = parameters,
            ["id"] = 1
        };

        var requestJson = requestObject.ToJsonString();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        LogHelper.Info(
            nameof(SmartShareRpcClient),
            "SmartShare RPC request: method=" + method + ", request=" + RenroRix.Logging.RpcLogSanitizer.Sanitize(requestJson));
        try
        {
            var resultJson = await _client!.InvokeJson("Invoke", requestJson, cancellationToken).ConfigureAwait(false);
            LogHelper.Info(
                nameof(SmartShareRpcClient),
                $"SmartShare RPC response: method={method}, elapsed={sw.ElapsedMilliseconds}ms, " +
                $"{SummarizeResponseForLog(resultJson)}");
            return resultJson;
        }
        catch (Exception ex)
        {
            LogHelper.Error(
                nameof(SmartShareRpcClient),
                $"SmartShare RPC failed: method={method}, elapsed={sw.ElapsedMilliseconds}ms, " +
                $"request={RenroRix.Logging.RpcLogSanitizer.Sanitize(requestJson)}, " +
                $"error={ex.GetType().Name}: {RenroRix.Logging.RpcLogSanitizer.Redact(ex.Message)}");
            // Rethrown without disconnecting; the surrounding InvokeAsyncCore catch does that.
            throw;
        }
    }

    private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        // A new pair is built after every DisconnectTransport, because it clears both fields.
        if (_transport is null || _client is null)
        {
            var (transport, client) = CreateClient();
            _transport = transport;
            _client = client;
        }

        // The open attempt gets the call's 8-second token as well as the transport's own
        // PipeTimeoutMs.
        if (!_transport.IsOpen)
        {
            await _transport.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private void DisconnectTransport()
    {
        // Fields are cleared before the old transport is closed, so no other path can reuse it.
        // Registration is reset so the next connection registers again.
        _callbackRegistered = false;
        var transport = _transport;
        _transport = null;
        _client = null;

        if (transport is null)
        {
            return;
        }

        try
        {
            transport.Close();
        }
        catch
        {
            // Best-effort cleanup; the host may have closed first.
        }

        try
        {
            transport.Dispose();
        }
        catch
        {
            // Ignore cleanup failures after an RPC timeout or cancellation.
        }
    }

    private static TEnum ReadEnumOrDefault<TEnum>(JsonElement element, string propertyName, TEnum fallback)
        where TEnum : struct, Enum
    {
        // A missing property reads as 0, so for an enum that defines 0 the result is that member,
        // not the fallback. The fallback applies only to numbers outside the enum, such as 99 when
        // 99 is undefined. Non-numeric values throw from ReadInt.
        var value = ReadInt(element, propertyName);
        return Enum.IsDefined(typeof(TEnum), value)
            ? (TEnum)Enum.ToObject(typeof(TEnum), value)
            : fallback;
    }

    private static string SummarizeResponseForLog(string responseJson)
    {
        if (string.IsNullOrEmpty(responseJson))
        {
            return "response=<empty>";
        }

        // Logs a fingerprint instead of the body: the first 12 hex characters (6 bytes) of the
        // SHA-256 of the UTF-8 text, plus the length in characters.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(responseJson)))[..12];
        var summary = $"responseLen={responseJson.Length}, responseSha256={hash}";
        try
        {
            // ok and code are added only when result is an object and the values are readable. A
            // body that is not JSON adds responseJson=false instead of throwing.
            using var document = JsonDocument.Parse(responseJson);
            var root = document.RootElement;
            if (root.TryGetProperty("result", out var result))
            {
                summary += $", hasResult=true, resultKind={result.ValueKind}";
                if (result.ValueKind == JsonValueKind.Object)
                {
                    if (result.TryGetProperty("ok", out var okElement) && TryReadBoolean(okElement, out var ok))
                    {
                        summary += $", ok={ok}";
                    }

                    if (result.TryGetProperty("code", out var codeElement) && codeElement.TryGetInt32(out var code))
                    {
                        summary += $", code={code}";
                    }
                }
            }
            else
            {
                summary += ", hasResult=false";
            }

            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                summary += ", hasError=true";
                if (error.TryGetProperty("code", out var errCodeElement) && errCodeElement.TryGetInt32(out var errorCode))
                {
                    summary += $", errorCode={errorCode}";
                }
            }
        }
        catch (JsonException)
        {
            summary += ", responseJson=false";
        }

        return summary;
    }

    private static string FormatPasteTraceId(string? pasteTraceId)
    {
        return string.IsNullOrWhiteSpace(pasteTraceId) ? "<none>" : pasteTraceId;
    }

    private static bool TryReadBoolean(JsonElement element, out bool value)
    {
        // Accepts JSON booleans, strings that bool.TryParse accepts case-insensitively such as
        // "True", and integers that fit in Int32, where nonzero means true. "1", 1.5, null and
        // objects return false with value false.
        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.String:
                return bool.TryParse(element.GetString(), out value);
            case JsonValueKind.Number:
                if (element.TryGetInt32(out var number))
                {
                    value = number != 0;
                    return true;
                }
                break;
        }

        value = false;
        return false;
    }

    private static bool ParseOkResult(string resultJson)
    {
        try
        {
            // Accepts both a full envelope and the bare result that InvokeAsyncCore returns, by
            // stepping into result when that member exists.
            using var doc = JsonDocument.Parse(resultJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("result", out var inner))
            {
                root = inner;
            }

            return IsOkElement(root);
        }
        catch (Exception ex)
        {
            LogHelper.Warn(nameof(SmartShareRpcClient), "Parse result failed: " + LogHelper.MaskMessage(ex.Message));
        }

        return false;
    }

    private static bool ParseEnabledResult(string resultJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(resultJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("result", out var inner))
            {
                root = inner;
            }

            // Only an object whose enabled reads as true gives true; the {} returned for JSON-RPC
            // errors gives false.
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("enabled", out var enabledEl) &&
                   TryReadBoolean(enabledEl, out var enabled) && enabled;
        }
        catch (Exception ex)
        {
            LogHelper.Warn(nameof(SmartShareRpcClient), "Parse enabled result failed: " + LogHelper.MaskMessage(ex.Message));
        }

        return false;
    }

    private static bool IsOkElement(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // ok takes precedence over code when both are present. Examples: {"ok":"true"} gives true,
        // {"code":0} true, {"code":0,"data":{"ok":false}} false, {"code":2} false, {} false.
        if (element.TryGetProperty("ok", out var okElement))
        {
            return TryReadBoolean(okElement, out var ok) && ok;
        }

        if (element.TryGetProperty("code", out var codeElement) && codeElement.TryGetInt32(out var resultCode))
        {
            if (resultCode != 0)
            {
                return false;
            }

            // With code 0, a missing data member counts as success, and so does a data value that
            // is not an object.
            return !element.TryGetProperty("data", out var data) || IsOkDataElement(data);
        }

        return false;
    }

    private static bool IsOkDataElement(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return true;
        }

        return !data.TryGetProperty("ok", out var okElement) ||
               TryReadBoolean(okElement, out var ok) && ok;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so calls still queued on the gate fail their post-wait disposed
        // check.
        _disposed = true;
        _callbackRegistered = false;
        // The bridge is disposed before the gate is waited on, without depending on any running
        // RPC.
        _callbackBridge?.Dispose();
        _callbackBridge = null;

        // Waits at most 2 seconds for a running call. If the call does not finish in time, the
        // transport is disconnected anyway, and the gate is released only if it was acquired.
        var gateLocked = _rpcGate.Wait(TimeSpan.FromSeconds(2));
        try
        {
            DisconnectTransport();
        }
        finally
        {
            if (gateLocked)
            {
                _rpcGate.Release();
            }
        }

        _rpcGate.Dispose();
        GC.SuppressFinalize(this);
    }
}
