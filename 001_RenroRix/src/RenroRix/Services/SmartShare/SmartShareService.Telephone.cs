/*
 * Sends telephone-cooperation requests to the SmartShare host as JSON-RPC calls, raises synthetic
 * host reset events, and declares state fields shared with the rest of the partial class. Each
 * telephone method rejects a blank device id, packs its arguments into a JsonObject under fixed
 * key names, and passes the method name and serialized JSON to InvokeRawAsync, returning that task
 * unchanged. The private helpers form the method name by appending an operation to
 * TelephoneCooperationPrefix. EmitHostResetEvent builds a JSON-RPC 2.0 shaped message and feeds it
 * to OnCallbackEvent.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using Microsoft.Win32;
using Thrift.Protocol;
using Thrift.Transport;
using RenroRix.ControlCenter.Models;
using RenroRix.Logging;
using RenroRix.Services.SmartShare.Rpc;

namespace RenroRix.Services.SmartShare;

public sealed partial class SmartShareService : IDisposable
{
    private static readonly AppLogger _log = AppLog.For<SmartShareService>();
    private static readonly TimeSpan DefaultRpcTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The runtime-disable call gets 125 seconds, far above the 10-second default.
    /// </summary>
    private static readonly TimeSpan DisableMiContRuntimeRpcTimeout = TimeSpan.FromSeconds(125);
    private static readonly TimeSpan ConnectionFailureBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CallbackRegistrationRetryDelay = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan HostRestartDebounce = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Lazy with its default mode builds one instance, thread-safely, on the first read of Value;
    /// the public constructor can still create others.
    /// </summary>
    private static readonly Lazy<SmartShareService> LazyInstance = new(() => new SmartShareService());

    private readonly IRpcConnectionPool _pool = new RpcConnectionPool();
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private readonly List<SmartShareDevice> _knownDevices = [];
    private readonly MiracastDeviceIdentityMap _miracastDeviceIdentityMap = new();
    /// <summary>
    /// Keys compare case-insensitively, so device ids that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PadExtendPosition> _padExtendPositions
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, MiracastMonitorPosition> _miracastMonitorPositions
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DeviceRingRuntimeState> _deviceRingStates
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DeviceFeatureType> _pendingDeviceFeatures
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _miracastWindowVisibilityLock = new(1, 1);
    private readonly PendingNetCollabConnectCoordinator _pendingNetCollabConnectCoordinator = new();
    private readonly object _miracastRuntimeSync = new();
    private string _activeMiracastDeviceId = string.Empty;
    private readonly object connectionFailureLock = new();
    /// <summary>
    /// MinValue is earlier than any real time, so no backoff applies until this is moved forward.
    /// </summary>
    private DateTimeOffset nextConnectionAttemptUtc = DateTimeOffset.MinValue;

    public SmartShareService()
    {
    }

    private readonly object _hostLifecycleSync = new();
    private readonly SemaphoreSlim _hostTransitionGate = new(1, 1);
    /// <summary>
    /// The initial count is zero, so a wait blocks until something calls Release.
    /// </summary>
    private readonly SemaphoreSlim _globalReconcileSignal = new(0);
    private readonly CancellationTokenSource _hostLifecycleCts = new();
    private readonly object _callbackSync = new();
    private readonly List<LanviRaDevice> _knownLanviRaDevices = [];
    private readonly Dictionary<LanviRaTaskKey, LanviRaTaskType> _lanviRaTaskTypes = new();

    public Task<string> SendTelephoneCallStateAsync(
        string deviceId,
        string address,
        TelephoneCallState callState,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace ids throw ArgumentException before any RPC; address is not
        // checked, and a null address is serialized as JSON null.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId,
            ["address"] = address,
            ["callState"] = (int)callState,
        };
        return InvokeRawAsync("smartshare.telephoneCooperation.callState", parameters.ToJsonString(), cancellationToken);
    }

    public Task<string> SendTelephoneCallInfoAsync(
        string deviceId,
        string address,
        string contactName,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId,
            ["address"] = address,
            ["contactName"] = contactName,
        };
        // The contact name travels as given, with no validation.
        return InvokeRawAsync("smartshare.telephoneCooperation.callInfo", parameters.ToJsonString(), cancellationToken);
    }

    public Task<string> ReleaseTelephoneAsync(
        string deviceId,
        string address,
        TelephoneReleaseType releaseType,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId,
            ["address"] = address,
            ["releaseType"] = (int)releaseType,
        };
        return InvokeRawAsync("smartshare.telephoneCooperation.release", parameters.ToJsonString(), cancellationToken);
    }

    /// <summary>
    /// Operations needing only a device id send a one-key object such as {"deviceId":"abc"}.
    /// </summary>
    private Task<string> InvokeTelephoneOperationAsync(string operation, string deviceId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        var parameters = new JsonObject
        {
            ["deviceId"] = deviceId,
        };
        return InvokeRawAsync(TelephoneCooperationPrefix + operation, parameters.ToJsonString(), cancellationToken);
    }

    private Task<string> InvokeTelephoneDataOperationAsync(
        string operation,
        string deviceId,
        string address,
        string deviceName,
        CancellationToken cancellationToken)
    {
        var parameters = CreateTelephoneDataParameters(deviceId, address, deviceName);
        return InvokeRawAsync(TelephoneCooperationPrefix + operation, parameters.ToJsonString(), cancellationToken);
    }

    private static JsonObject CreateTelephoneDataParameters(string deviceId, string address, string deviceName)
    {
        // Validation sits in the builder, so every caller of it fails fast on a blank id.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        return new JsonObject
        {
            ["deviceId"] = deviceId,
            ["address"] = address,
            ["deviceName"] = deviceName,
        };
    }

    private void EmitHostResetEvent(string method, JsonObject? parameters = null)
    {
        // Any failure is logged with a masked message and swallowed, so a broken reset
        // notification never reaches the caller.
        try
        {
            // data and params each get their own DeepClone because a JsonNode can have only one
            // parent; inserting the same node twice throws InvalidOperationException. With null
            // parameters both become fresh empty objects.
            var message = new JsonObject
            {
                ["code"] = 0,
                ["data"] = parameters?.DeepClone() ?? new JsonObject(),
                ["message"] = string.Empty,
                ["jsonrpc"] = "2.0",
                ["method"] = method,
                ["params"] = parameters?.DeepClone() ?? new JsonObject(),
            };
            // The message goes through the callback handler as serialized text rather than as a
            // node.
            OnCallbackEvent(message.ToJsonString());
        }
        catch (Exception exception)
        {
            _log.Warn($"Host reset event failed: {AppLog.MaskMessage(exception.Message)}");
        }
    }
}
