/*
 * Runs a batch of actions that the backend pushes as JSON. Each entry of the top-level inputs
 * array is routed by its extracted action name to a handler: the performance handler, the local
 * executor, a main-window intent, an RPC query, or an RPC state change. Each handler yields one
 * output node, and all outputs are sent back together in a single applicationSideAction.complete
 * RPC. A one-slot semaphore runs whole batches one at a time, so their outputs and the shared
 * eye-protection type never interleave. That type is seeded from the registry, refreshed before
 * each switch, updated from backend replies, and pushed to the main window's WebView after a
 * successful switch.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RenroRix;
using RenroRix.ControlCenter;
using RenroRix.ControlCenter.Models;
using RenroRix.Interop;
using RenroRix.Services.SmartShare;
using RenroRix.WebView;

namespace RenroRix.Services;

/// <summary>
/// 应用侧动作处理服务。
/// 解析后端推送消息中的 inputs 数组，根据 type 路由到对应处理器，
/// 最后合并所有 output 一次性调回 applicationSideAction.complete。
/// </summary>
public sealed class ApplicationSideActionService
{
    /// <summary>
    /// Both timeouts are 10 seconds. RpcTimeout bounds backend RPCs and performance actions, while
    /// WebActionTimeout bounds both window intents and local actions.
    /// </summary>
    private static readonly AppLogger Log = AppLog.For<ApplicationSideActionService>();
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan WebActionTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Cached eye-protection type that is sent with every switch request; it stays 0 when no source
    /// ever supplies a value.
    /// </summary>
    private int _eyeProtectionType;
    /// <summary>
    /// Initial and maximum count of 1 make this a mutex that is usable across awaits; a second
    /// batch waits until the first has sent its complete call or failed.
    /// </summary>
    private readonly SemaphoreSlim _executionGate = new(1, 1);
    private readonly ApplicationSideActionLocalExecutor _localActionExecutor = new();
    private readonly ApplicationSideActionPerformanceHandler _performanceHandler = new();

    public ApplicationSideActionService()
    {
        // A missing registry key, a missing value or an unparsable value all yield null, so the
        // cache then starts at 0.
        _eyeProtectionType = ReadEyeProtectionTypeFromRegistry() ?? 0;
    }

    /// <summary>
    /// 处理后端推送的应用侧动作请求。
    /// </summary>
    public async Task HandleExecuteActions(string responseJson)
    {
        // No cancellation token is passed, so a queued batch waits as long as the running one
        // takes; the finally block guarantees the release even when parsing throws.
        await _executionGate.WaitAsync();
        try
        {
            // Malformed JSON throws JsonException, which the catch below logs; in that case no
            // complete call is sent for the batch.
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;

            // 解析顶层 inputs 数组
            if (!root.TryGetProperty("inputs", out var inputsElement) ||
                inputsElement.ValueKind != JsonValueKind.Array)
            {
                // A payload without an array named inputs is only logged, and the backend receives
                // no complete call for it.
                Log.Warn("HandleExecuteActions: missing or invalid 'inputs' array");
                return;
            }

            // Outputs are appended in input order, so output i answers input i; an empty inputs
            // array still leads to a complete call with an empty list.
            var outputs = new List<JsonObject>();

            // 逐个处理 inputs
            foreach (var input in inputsElement.EnumerateArray())
            {
                // These fields are read through the mapper helper; the raw "in" value is passed on
                // to the handlers unchanged, and only a summary of it is logged.
                var actionType = ApplicationSideActionMapper.GetStringProperty(input, "type");
                var clientRequestId = ApplicationSideActionMapper.GetStringProperty(input, "client_request_id");
                var actionRequestId = ApplicationSideActionMapper.GetStringProperty(input, "action_request_id");
                var inputParams = ApplicationSideActionMapper.GetStringProperty(input, "in");
                var inputSummary = ApplicationSideActionMapper.SummarizeInput(inputParams);

                Log.Info($"HandleExecuteActions: action={actionType}, " +
                         $"clientRequestId={AppLog.MaskMessage(clientRequestId)}, " +
                         $"in={inputSummary}");

                // Actions run one after another, so a batch can take roughly the sum of the
                // per-action timeouts, for example three RPC actions take up to about 30 seconds
                // before complete is sent.
                var output = await ProcessActionAsync(
                    actionType, clientRequestId, actionRequestId, inputParams);
                outputs.Add(output);
            }

            // Sent only once, after every input has produced an output; SendCompleteResponseAsync
            // logs its own failures and never throws back here.
            await SendCompleteResponseAsync(outputs);
        }
        catch (JsonException ex)
        {
            Log.Warn("HandleExecuteActions: JSON parse failed: " +
                     AppLog.MaskMessage(ex.Message));
        }
        catch (Exception ex)
        {
            // Catches anything thrown outside the per-action handlers, such as from the mapper
            // helpers; the batch then ends without a complete call.
            Log.Warn("HandleExecuteActions: unexpected error: " +
                     AppLog.MaskMessage(ex.Message));
        }
        finally
        {
            _executionGate.Release();
        }
    }

    /// <summary>
    /// 路由单个动作到对应处理器，返回 output 节点。
    /// </summary>
    private async Task<JsonObject> ProcessActionAsync(
        string actionType,
        string clientRequestId,
        string actionRequestId,
        string inputJson)
    {
        // 按完整 type 后缀匹配具体动作
        var actionName = ApplicationSideActionMapper.ExtractActionName(actionType);

        // --- 性能模式：SetMode ---
        if (actionName == "performance_mode")
        {
            // The lambda defers the handler call so that ExecutePerformanceActionAsync can supply
            // its own timeout token.
            return await ExecutePerformanceActionAsync(
                cancellationToken => _performanceHandler.SetModeAsync(inputJson, cancellationToken),
                clientRequestId, actionRequestId, actionName);
        }

        // --- 性能模式：GetMode ---
        if (actionName == "get_performance_mode")
        {
            return await ExecutePerformanceActionAsync(
                cancellationToken => _performanceHandler.GetModesAsync(cancellationToken),
                clientRequestId, actionRequestId, actionName);
        }

        // --- 本地模式为主的动作 ---
        if (ApplicationSideActionMapper.LocalActionMap.TryGetValue(actionName, out var localTarget))
        {
            return await ExecuteLocalActionAsync(localTarget, clientRequestId, actionRequestId, actionName);
        }

        // --- WebView + Thrift / 纯 WebView ---
        if (ApplicationSideActionMapper.WebActionMap.TryGetValue(actionName, out var intent))
        {
            return await ExecuteWebActionAsync(intent, clientRequestId, actionRequestId, actionName);
        }

        // --- 查询动作 ---
        if (ApplicationSideActionMapper.QueryActionMap.TryGetValue(actionName, out var queryRpc))
        {
            // The switch-state query bypasses the generic query path because its reply is reduced
            // to a single isEnable flag rather than passed through raw.
            if (actionName == "get_eye_protection_switch")
            {
                return await ExecuteEyeProtectionQueryAsync(queryRpc, clientRequestId, actionRequestId, actionName);
            }

            return await ExecuteQueryActionAsync(queryRpc, inputJson, clientRequestId, actionRequestId, actionName);
        }

        // --- 有 RPC 链路的状态操作 ---
        if (ApplicationSideActionMapper.RpcActionMap.TryGetValue(actionName, out var rpcMethod))
        {
            return await ExecuteRpcActionAsync(rpcMethod, inputJson, clientRequestId, actionRequestId, actionName);
        }

        // Unmatched names still produce an output, so the backend receives an answer for every
        // input.
        Log.Warn($"ProcessAction: unknown action '{actionName}' (type='{actionType}')");
        // The unknown-action reply is kNOT_SUPPORTED with retcode -1 and reason unknown_action.
        return ApplicationSideActionMapper.BuildOutput(
            TargetCode.kNOT_SUPPORTED,
            clientRequestId,
            actionRequestId,
            JsonSerializer.Serialize(new { retcode = -1, reason = "unknown_action" }));
    }

    /// <summary>
    /// 执行本地模式为主的动作。
    /// </summary>
    private async Task<JsonObject> ExecuteLocalActionAsync(
        LocalActionTarget target,
        string clientRequestId,
        string actionRequestId,
        string actionName)
    {
        try
        {
            // The token is passed to the executor and also to WaitAsync. If the executor ignores
            // cancellation, the await still ends after 10 seconds with OperationCanceledException,
            // while the underlying task may keep running.
            using var timeoutCts = new CancellationTokenSource(WebActionTimeout);
            var result = await _localActionExecutor.ExecuteAsync(target, timeoutCts.Token)
                .WaitAsync(timeoutCts.Token);

            Log.Info($"ExecuteLocalAction: action={actionName}, target={target}, " +
                     $"targetCode={(int)result.TargetCode}");

            return ApplicationSideActionMapper.BuildOutput(
                result.TargetCode,
                clientRequestId,
                actionRequestId,
                result.TargetOut);
        }
        catch (OperationCanceledException)
        {
            // A timeout maps to kFAIL with reason timeout. Any other exception below maps to kFAIL
            // with only retcode -1, so the backend can tell the two cases apart.
            Log.Warn($"ExecuteLocalAction timeout: action={actionName}, " +
                     $"timeout={WebActionTimeout.TotalSeconds}s");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1, reason = "timeout" }));
        }
        catch (Exception ex)
        {
            Log.Warn($"ExecuteLocalAction failed: action={actionName}, " +
                     $"error={AppLog.MaskMessage(ex.Message)}");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1 }));
        }
    }

    /// <summary>
    /// 执行性能模式动作，套用统一的超时/日志结构。
    /// </summary>
    private async Task<JsonObject> ExecutePerformanceActionAsync(
        Func<CancellationToken, Task<ApplicationSideActionResult>> action,
        string clientRequestId,
        string actionRequestId,
        string actionName)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(RpcTimeout);
            // The same two-layer cancellation as the local path applies here, using RpcTimeout;
            // the result's TargetCode and TargetOut are forwarded unchanged.
            var result = await action(timeoutCts.Token).WaitAsync(timeoutCts.Token);

            Log.Info($"ExecutePerformanceAction: action={actionName}, " +
                     $"targetCode={(int)result.TargetCode}");

            return ApplicationSideActionMapper.BuildOutput(
                result.TargetCode,
                clientRequestId,
                actionRequestId,
                result.TargetOut);
        }
        catch (OperationCanceledException)
        {
            Log.Warn($"ExecutePerformanceAction timeout: action={actionName}, " +
                     $"timeout={RpcTimeout.TotalSeconds}s");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1, reason = "timeout" }));
        }
        catch (Exception ex)
        {
            Log.Warn($"ExecutePerformanceAction failed: action={actionName}, " +
                     $"error={AppLog.MaskMessage(ex.Message)}");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1 }));
        }
    }

    /// <summary>
    /// 执行 WebView 打开子能力页的动作。
    /// </summary>
    private async Task<JsonObject> ExecuteWebActionAsync(
        WebIntent intent,
        string clientRequestId,
        string actionRequestId,
        string actionName)
    {
        try
        {
            // Web actions need the running WPF application to be this program's App type;
            // otherwise they fail immediately without waiting.
            if (System.Windows.Application.Current is App app)
            {
                using var timeoutCts = new CancellationTokenSource(WebActionTimeout);
                var opened = await app.OpenMainWindowIntentAsync(intent, timeoutCts.Token)
                    .WaitAsync(timeoutCts.Token);

                Log.Info($"ExecuteWebAction: action={actionName}, intent={intent}, " +
                         $"opened={opened}");

                // The boolean from the intent call maps to either kSUCCESS with retcode 0 or kFAIL
                // with retcode -1.
                return ApplicationSideActionMapper.BuildOutput(
                    opened ? TargetCode.kSUCCESS : TargetCode.kFAIL,
                    clientRequestId, actionRequestId,
                    JsonSerializer.Serialize(new { retcode = opened ? 0 : -1 }));
            }

            Log.Warn("ExecuteWebAction: Application.Current is not App");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL, clientRequestId, actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1 }));
        }
        catch (OperationCanceledException)
        {
            Log.Warn($"ExecuteWebAction timeout: action={actionName}, " +
                     $"intent={intent}, timeout={WebActionTimeout.TotalSeconds}s");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL, clientRequestId, actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1, reason = "timeout" }));
        }
        catch (Exception ex)
        {
            Log.Warn($"ExecuteWebAction failed: action={actionName}, " +
                     $"error={AppLog.MaskMessage(ex.Message)}");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL, clientRequestId, actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1 }));
        }
    }

    /// <summary>
    /// 执行带 RPC 链路的状态操作。
    /// 通过 UiBusinessRpcClient 调用后端。
    /// </summary>
    private async Task<JsonObject> ExecuteRpcActionAsync(
        string rpcMethod,
        string inputJson,
        string clientRequestId,
        string actionRequestId,
        string actionName)
    {
        try
        {
            // By default the raw "in" JSON is forwarded as is; only the eye-protection switch
            // replaces it with a rebuilt request.
            var rpcInput = inputJson;
            var isEyeProtectionSwitch = actionName == "eye_protection_switch";
            var enabled = false;

            if (isEyeProtectionSwitch)
            {
                // Type resolution order is the in-memory last selection, then the registry, then
                // the current cached value. For example, if memory is null and the registry holds
                // "2", the cache becomes 2.
                _eyeProtectionType = EyeProtectionTypeMemory.LastSelectedType
                                     ?? ReadEyeProtectionTypeFromRegistry()
                                     ?? _eyeProtectionType;
            }

            // When the switch input cannot be turned into a request, the reply is kPARAM_EINVAL
            // with retcode -2, and no RPC is made.
            if (isEyeProtectionSwitch &&
                !ApplicationSideActionMapper.TryBuildEyeProtectionRequest(
                    inputJson, _eyeProtectionType, out rpcInput, out enabled))
            {
                return ApplicationSideActionMapper.BuildOutput(
                    TargetCode.kPARAM_EINVAL,
                    clientRequestId,
                    actionRequestId,
                    JsonSerializer.Serialize(new { retcode = -2 }));
            }

            using var timeoutCts = new CancellationTokenSource(RpcTimeout);
            // A fresh client is created for each call and disposed when the method exits.
            using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");
            // Unlike the local and performance paths, there is no WaitAsync here, so the timeout
            // applies only as far as the client honours the token.
            var responseJson = await rpc.InvokeJsonAsync(rpcMethod, rpcInput, timeoutCts.Token);

            Log.Info($"ExecuteRpcAction: action={actionName}, method={rpcMethod}, " +
                     $"response_len={responseJson.Length}");

            // Despite its name, retcode holds a boolean success flag; the numeric retcode is
            // derived from it below.
            var retcode = ApplicationSideActionMapper.IsOkResponse(responseJson);
            if (retcode && isEyeProtectionSwitch)
            {
                // When the backend reply carries a type, it overrides the type that was sent,
                // keeping the cache in line with the backend.
                if (ApplicationSideActionMapper.TryGetEyeProtectionType(responseJson, out var backendType))
                {
                    _eyeProtectionType = backendType;
                }

                // The WebView is notified only after a successful switch, using the requested
                // on/off state and the cached type.
                NotifyEyeProtectionChanged(enabled, _eyeProtectionType);
            }

            return ApplicationSideActionMapper.BuildOutput(
                retcode ? TargetCode.kSUCCESS : TargetCode.kFAIL,
                clientRequestId, actionRequestId,
                JsonSerializer.Serialize(new { retcode = retcode ? 0 : -1 }));
        }
        catch (OperationCanceledException)
        {
            Log.Warn($"ExecuteRpcAction timeout: action={actionName}, method={rpcMethod}, " +
                     $"timeout={RpcTimeout.TotalSeconds}s");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1, reason = "timeout" }));
        }
        catch (Exception ex)
        {
            Log.Warn($"ExecuteRpcAction failed: action={actionName}, " +
                     $"error={AppLog.MaskMessage(ex.Message)}");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1 }));
        }
    }

    /// <summary>
    /// Reads the eye-protection switch state. The incoming "in" JSON is ignored and "{}" is always
    /// sent. Success requires a reply from which the switch flag can be parsed, and that flag is
    /// returned as isEnable.
    /// </summary>
    private async Task<JsonObject> ExecuteEyeProtectionQueryAsync(
        string rpcMethod,
        string clientRequestId,
        string actionRequestId,
        string actionName)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(RpcTimeout);
            using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");
            var responseJson = await rpc.InvokeJsonAsync(rpcMethod, "{}", timeoutCts.Token);

            Log.Info($"ExecuteEyeProtectionQuery: action={actionName}, " +
                     $"method={rpcMethod}, response_len={responseJson.Length}");

            if (ApplicationSideActionMapper.TryGetEyeProtectionSwitch(
                    responseJson,
                    out var enabled))
            {
                return ApplicationSideActionMapper.BuildOutput(
                    TargetCode.kSUCCESS,
                    clientRequestId,
                    actionRequestId,
                    JsonSerializer.Serialize(new { retcode = 0, isEnable = enabled }));
            }

            // A reply that parses but lacks a usable switch flag counts as a failure, not as
            // "off".
            Log.Warn($"ExecuteEyeProtectionQuery: invalid response, action={actionName}, " +
                     $"method={rpcMethod}");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1 }));
        }
        catch (OperationCanceledException)
        {
            Log.Warn($"ExecuteEyeProtectionQuery timeout: action={actionName}, " +
                     $"method={rpcMethod}, timeout={RpcTimeout.TotalSeconds}s");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1, reason = "timeout" }));
        }
        catch (Exception ex)
        {
            Log.Warn($"ExecuteEyeProtectionQuery failed: action={actionName}, " +
                     $"error={AppLog.MaskMessage(ex.Message)}");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1 }));
        }
    }

    /// <summary>
    /// The registry value is parsed through ToString, so both a numeric and a string value work;
    /// for example "3" gives 3 and "abc" gives null. Any exception during the read also gives null.
    /// </summary>
    private static int? ReadEyeProtectionTypeFromRegistry()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\MI\SvrCModule");
            var value = key?.GetValue("dynamicEyeProtection");
            return value != null && int.TryParse(value.ToString(), out var type)
                ? type
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pushes the new eye-protection state into the main window's WebView. It does nothing when
    /// there is no WPF application or when the main window is not MainWindow.
    /// </summary>
    private static void NotifyEyeProtectionChanged(bool enabled, int type)
    {
        var application = System.Windows.Application.Current;
        if (application == null)
        {
            return;
        }

        // Runs on the UI thread; it captures enabled and type. For example, enabled=true and
        // type=2 produce data {on_off:1, type:2} with code 0.
        void Send()
        {
            if (application.MainWindow is not MainWindow mainWindow)
            {
                return;
            }

            var responseJson = JsonSerializer.Serialize(new
            {
                code = 0,
                data = new
                {
                    on_off = enabled ? 1 : 0,
                    type
                },
                msg = ""
            });
            // The payload is delivered as the response for the name
            // register_eye_protection_change; the remaining arguments are fixed.
            mainWindow.WebViewService.HandleJsResponse(
                "register_eye_protection_change",
                responseJson,
                -1,
                0,
                null);
        }

        // When the caller is already on the dispatcher thread, sending immediately avoids queuing
        // work behind itself.
        if (application.Dispatcher.CheckAccess())
        {
            Send();
            return;
        }

        // The queued operation is not awaited, so the RPC handler returns its output without
        // waiting for the UI update.
        _ = application.Dispatcher.BeginInvoke(Send);
    }

    /// <summary>
    /// 执行查询动作，原样返回后端响应。
    /// </summary>
    private async Task<JsonObject> ExecuteQueryActionAsync(
        string rpcMethod,
        string inputJson,
        string clientRequestId,
        string actionRequestId,
        string actionName)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(RpcTimeout);
            using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");
            // Unlike the switch query, the input is forwarded unchanged.
            var responseJson = await rpc.InvokeJsonAsync(
                rpcMethod,
                inputJson,
                timeoutCts.Token);

            Log.Info($"ExecuteQueryAction: action={actionName}, method={rpcMethod}, " +
                     $"response_len={responseJson.Length}");

            var retcode = ApplicationSideActionMapper.IsOkResponse(responseJson);
            // The raw backend reply becomes the output body whether it succeeded or not; only the
            // target code reflects IsOkResponse.
            return ApplicationSideActionMapper.BuildOutput(
                retcode ? TargetCode.kSUCCESS : TargetCode.kFAIL,
                clientRequestId, actionRequestId,
                responseJson);
        }
        catch (OperationCanceledException)
        {
            Log.Warn($"ExecuteQueryAction timeout: action={actionName}, " +
                     $"method={rpcMethod}, timeout={RpcTimeout.TotalSeconds}s");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1, reason = "timeout" }));
        }
        catch (Exception ex)
        {
            Log.Warn($"ExecuteQueryAction failed: action={actionName}, " +
                     $"error={AppLog.MaskMessage(ex.Message)}");
            return ApplicationSideActionMapper.BuildOutput(
                TargetCode.kFAIL,
                clientRequestId,
                actionRequestId,
                JsonSerializer.Serialize(new { retcode = -1 }));
        }
    }

    /// <summary>
    /// 调回 applicationSideAction.complete，把合并后的 outputs 上报给后端。
    /// </summary>
    private async Task SendCompleteResponseAsync(List<JsonObject> outputs)
    {
        try
        {
            // The outputs are serialized under a property named inputs, which is the shape this
            // complete request uses.
            var completeRequest = JsonSerializer.Serialize(new
            {
                inputs = outputs
            });

            using var timeoutCts = new CancellationTokenSource(RpcTimeout);
            using var rpc = new UiBusinessRpcClient("mi_pc_business_thrift");
            // Exactly one attempt is made; a timeout or error is only logged, so the backend may
            // never receive the results.
            var responseJson = await rpc.InvokeJsonAsync(
                "applicationSideAction.complete",
                completeRequest,
                timeoutCts.Token);

            Log.Info($"SendCompleteResponse: outputs={outputs.Count}, " +
                     $"response_len={responseJson.Length}");
        }
        catch (OperationCanceledException)
        {
            Log.Warn($"SendCompleteResponse timeout: timeout={RpcTimeout.TotalSeconds}s");
        }
        catch (Exception ex)
        {
            Log.Warn($"SendCompleteResponse failed: {AppLog.MaskMessage(ex.Message)}");
        }
    }
}
