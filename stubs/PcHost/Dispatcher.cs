// Stand-in (PcHost): how LansaRaHost answers JSON-RPC on xpm2_lansara_host_thrift_v1 and how the PC business
// service answers InvokeJson(method, params) on its pipes — a table of rules per method over HostState, pushing
// the events that a state change causes. Methods without a rule: a get method answers what the settings table
// holds under its name, a set method merges its params into the entry of the matching get method.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PcHost;

internal sealed class RpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

internal sealed partial class Dispatcher
{
    private const int MethodNotFound = -32601;
    private const int InvalidParams = -32602;
    private const string DevicesChanged = "smartshare.deviceCenter.event.devicesChanged";
    private const string PinnedDevicesChanged = "smartshare.devicepin.event.pinnedDevicesChanged";
    private readonly HostState _state;
    private readonly EventPusher _pusher;
    private readonly Action _shutdown;
    private readonly Dictionary<string, Func<JsonObject, JsonObject>> _smartShareRules;
    private readonly Dictionary<string, Func<JsonObject, JsonNode?>> _businessRules;

    public Dispatcher(HostState state, EventPusher pusher, Action shutdown)
    {
        _state = state;
        _pusher = pusher;
        _shutdown = shutdown;
        _smartShareRules = new(StringComparer.Ordinal)
        {
            ["smartshare.callback.register"] = RegisterCallback,
            ["smartshare.callback.unregister"] = p => new JsonObject { ["removed"] = _pusher.Unregister(Text(p, "clientId")) },
            ["smartshare.system.shutdown"] = _ => { _shutdown(); return []; },
            ["smartshare.deviceCenter.getDeviceList"] = _ => new JsonObject { ["devices"] = _state.DevicesJson() },
            ["smartshare.devicepin.getPinnedDevices"] = _ => _state.PinnedSnapshot(),
            ["smartshare.devicepin.setDevicePinned"] = SetDevicePinned,
            ["smartshare.devicepin.clearLocalPinnedDevices"] = _ => PinnedResult(_state.ClearPinned()),
            ["smartshare.hwRadio.getState"] = p => new JsonObject { ["type"] = RadioType(p), ["state"] = _state.GetRadio(RadioType(p)) },
            ["smartshare.hwRadio.setState"] = p => SetRadio(RadioType(p), Bool(p, "state")),
            ["smartshare.hwRadio.repair"] = RepairRadio,
            ["smartshare.miracast.start"] = StartMiracast,
            ["smartshare.miracast.switchMode"] = SwitchMiracastMode,
            ["smartshare.miracast.stop"] = _ => EndMiracast("deviceDisconnected"),
            ["smartshare.miracast.cancel"] = _ => EndMiracast("canceled"),
            ["smartshare.relayBox.clipboardSync.showClipboardList"] = ShowClipboardList,
            ["smartshare.relayBox.clipboardSync.startPaste"] = p => ClipboardRequest(p),
            ["smartshare.relayBox.clipboardSync.startCopy"] = p => ClipboardRequest(p),
            ["smartshare.relayBox.clipboardSync.openRemoteUrl"] = p => ClipboardRequest(p),
            ["smartshare.relayBox.clipboardSync.deleteListItem"] = DeleteClipboardItem,
            ["smartshare.relayBox.clipboardSync.getSwitch"] = _ => new JsonObject { ["enabled"] = _state.Switches[ClipboardSwitch]?.DeepClone() ?? false },
            ["smartshare.relayBox.clipboardSync.setSwitch"] = p => { _state.Switches[ClipboardSwitch] = Bool(p, "enable"); return []; },
        };
        _businessRules = new(StringComparer.Ordinal);
        AddControlCenterRules();
        AddWebBridgeRules();
        AddFlyoutRules();
        AddPromptRules();
    }

    // xpm2_lansara_host_thrift_v1: InvokeJson("Invoke", <JSON-RPC request>).
    public string InvokeSmartShare(string thriftMethod, string requestJson)
    {
        JsonNode? id = null;
        try
        {
            if (thriftMethod != "Invoke")
            {
                throw new RpcException(MethodNotFound, "unknown call: " + thriftMethod);
            }

            var request = JsonNode.Parse(requestJson) as JsonObject ?? throw new RpcException(-32600, "request is not an object");
            id = request["id"]?.DeepClone();
            var method = Text(request, "method");
            var parameters = request["params"] as JsonObject ?? [];
            var result = new JsonObject { ["ok"] = true };
            lock (_state)
            {
                var answer = _smartShareRules.TryGetValue(method, out var rule) ? rule(parameters) : AsObject(Generic(method, parameters));
                foreach (var (name, value) in answer.ToList())
                {
                    answer.Remove(name);
                    result[name] = value;
                }
            }

            Program.Log($"<- {method} {parameters.ToJsonString()}");
            return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }.ToJsonString();
        }
        catch (Exception ex) when (ex is RpcException or JsonException or InvalidOperationException)
        {
            var code = ex switch { RpcException rpc => rpc.Code, JsonException => -32700, _ => InvalidParams };
            Program.Log($"<- error {code}: {ex.Message}");
            return new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = code, ["message"] = ex.Message }
            }.ToJsonString();
        }
    }

    // mi_pc_business_thrift, mi_pc_iot_thrift, mi_pc_remotecontrol_thrift: InvokeJson(<method>, <params JSON>).
    public string InvokeBusiness(string pipe, string method, string paramsJson)
    {
        try
        {
            var parameters = string.IsNullOrWhiteSpace(paramsJson)
                ? []
                : JsonNode.Parse(paramsJson) as JsonObject ?? throw new RpcException(InvalidParams, "params are not an object");
            JsonNode? data;
            lock (_state)
            {
                data = _businessRules.TryGetValue(method, out var rule) ? rule(parameters) : Generic(method, parameters);
            }

            Program.Log($"<- {pipe}: {method} {parameters.ToJsonString()}");
            return new JsonObject { ["code"] = 0, ["data"] = data ?? new JsonObject(), ["message"] = string.Empty }.ToJsonString();
        }
        catch (Exception ex) when (ex is RpcException or JsonException or InvalidOperationException)
        {
            var code = ex is RpcException rpc ? rpc.Code : InvalidParams;
            Program.Log($"<- {pipe}: {method} error {code}: {ex.Message}");
            return new JsonObject { ["code"] = code, ["data"] = new JsonObject(), ["message"] = ex.Message }.ToJsonString();
        }
    }

    // Control lines from stdin: `event <method> <params-json>`, `device <device-json>`.
    public void Control(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
        var rest = parts.Length > 1 ? parts[1] : string.Empty;
        try
        {
            switch (parts[0])
            {
                case "":
                    break;
                case "event":
                {
                    var eventParts = rest.Split(' ', 2, StringSplitOptions.TrimEntries);
                    var parameters = eventParts.Length > 1 ? JsonNode.Parse(eventParts[1]) : null;
                    int count;
                    lock (_state)
                    {
                        count = _pusher.Push(eventParts[0], parameters);
                        KeepPromptState(eventParts[0], parameters);
                    }

                    Program.Log($"event {eventParts[0]} -> {count} client(s)");
                    break;
                }
                case "business":
                    PushBusinessLine(rest);
                    break;
                case "device":
                {
                    var device = JsonNode.Parse(rest) as JsonObject;
                    if (device is null || HostState.IdOf(device).Length == 0)
                    {
                        throw new RpcException(InvalidParams, "a device needs an idhash");
                    }

                    lock (_state)
                    {
                        if (_state.UpsertDevice(device))
                        {
                            _pusher.Push(PinnedDevicesChanged, _state.PinnedSnapshot());
                        }

                        PushDevices();
                    }

                    Program.Log("device " + HostState.IdOf(device));
                    break;
                }
                default:
                    Program.Log("unknown control line (use `event <method> <params-json>` or `device <json>`): " + line);
                    break;
            }
        }
        catch (Exception ex) when (ex is RpcException or JsonException or InvalidOperationException)
        {
            Program.Log("control line refused: " + ex.Message);
        }
    }

    private JsonObject RegisterCallback(JsonObject p)
    {
        var clientId = Text(p, "clientId");
        var endpoint = Text(p, "endpoint");
        if (clientId.Length == 0 || endpoint.Length == 0 || Text(p, "protocol") != "thrift")
        {
            throw new RpcException(InvalidParams, "register needs clientId, endpoint and protocol \"thrift\"");
        }

        var subscriptions = (p["subscriptions"] as JsonArray ?? [])
            .Select(s => s?.GetValue<string>() ?? string.Empty)
            .Where(s => s.Length > 0)
            .ToList();
        _pusher.Register(clientId, endpoint, subscriptions);
        return new JsonObject { ["clientId"] = clientId };
    }

    private JsonObject SetDevicePinned(JsonObject p)
    {
        var deviceId = Text(p, "deviceId");
        var pinned = Bool(p, "pinned");
        if (pinned && _state.FindDevice(deviceId) is null)
        {
            return new JsonObject { ["ok"] = false, ["error"] = "unknown device: " + deviceId };
        }

        return PinnedResult(_state.SetPinned(deviceId, pinned));
    }

    private JsonObject PinnedResult(bool changed)
    {
        var snapshot = _state.PinnedSnapshot();
        if (changed)
        {
            _pusher.Push(PinnedDevicesChanged, snapshot);
        }

        return snapshot;
    }

    private JsonObject SetRadio(int type, bool on)
    {
        if (_state.GetRadio(type) != on)
        {
            _state.SetRadio(type, on);
            _pusher.Push("smartshare.hwRadio.event.stateChange", new JsonObject { ["type"] = type, ["state"] = on });
        }

        return [];
    }

    // Repair turns the given radio (or every radio) back on.
    private JsonObject RepairRadio(JsonObject p)
    {
        var types = p.ContainsKey("type") ? [RadioType(p)] : Enumerable.Range(0, HostState.RadioNames.Length);
        foreach (var type in types)
        {
            SetRadio(type, true);
        }

        return [];
    }

    private JsonObject StartMiracast(JsonObject p)
    {
        var deviceId = Text(p, "idhash");
        var mode = MiracastMode(p);
        var device = _state.FindDevice(deviceId) ?? throw new RpcException(InvalidParams, "unknown device: " + deviceId);
        var active = _state.ActiveMiracastDevice();
        if (active.Length > 0 && active != deviceId)
        {
            EndMiracast("deviceDisconnected");
        }

        _state.Miracast[deviceId] = new MiracastSession(MiracastSession.Connected, mode);
        device["currentMode"] = mode;
        device["connectStatus"] = 2;
        _pusher.Push("smartshare.miracast.event.connecting", new JsonObject { ["idhash"] = deviceId });
        _pusher.Push("smartshare.miracast.event.deviceConnected", new JsonObject
        {
            ["idhash"] = deviceId,
            ["mode"] = mode,
            ["device"] = new JsonObject { ["idhash"] = deviceId, ["currentMode"] = mode }
        });
        PushDevices();
        return [];
    }

    private JsonObject SwitchMiracastMode(JsonObject p)
    {
        var mode = MiracastMode(p);
        var active = _state.ActiveMiracastDevice();
        if (active.Length == 0)
        {
            throw new RpcException(-32000, "no active Miracast projection");
        }

        _state.Miracast[active] = _state.Miracast[active] with { Mode = mode };
        _state.FindDevice(active)!["currentMode"] = mode;
        _pusher.Push("smartshare.miracast.event.switchModeResult", new JsonObject { ["idhash"] = active, ["mode"] = mode });
        PushDevices();
        return [];
    }

    // stop -> deviceDisconnected, cancel -> canceled; without an active projection nothing changes.
    private JsonObject EndMiracast(string eventName)
    {
        var active = _state.ActiveMiracastDevice();
        if (active.Length == 0)
        {
            return [];
        }

        _state.Miracast[active] = _state.Miracast[active] with { State = MiracastSession.Idle };
        _state.FindDevice(active)?["connectStatus"] = 0;
        var parameters = new JsonObject { ["idhash"] = active };
        if (eventName == "deviceDisconnected")
        {
            parameters["normally"] = true;
        }

        _pusher.Push("smartshare.miracast.event." + eventName, parameters);
        PushDevices();
        return [];
    }

    private void PushDevices() => _pusher.Push(DevicesChanged, new JsonObject { ["devices"] = _state.DevicesJson() });

    private JsonNode? Generic(string method, JsonObject parameters)
    {
        var match = AccessorWord().Match(method);
        if (IsSubscription(method))
        {
            return null;
        }

        if (!match.Success)
        {
            throw new RpcException(MethodNotFound, "method not found: " + method);
        }

        var word = match.Groups[1];
        if (word.Value is "get" or "Get")
        {
            return _state.Settings[method]?.DeepClone();
        }

        var getKey = method[..word.Index] + (word.Value == "set" ? "get" : "Get") + method[(word.Index + word.Length)..];
        if (_state.Settings[getKey] is not JsonObject stored)
        {
            _state.Settings[getKey] = stored = [];
        }

        foreach (var (name, value) in parameters)
        {
            stored[name] = value?.DeepClone();
        }

        return null;
    }

    private static JsonObject AsObject(JsonNode? node) => node switch
    {
        null => [],
        JsonObject obj => obj,
        _ => new JsonObject { ["value"] = node }
    };

    private static string Text(JsonObject p, string name) => p[name] switch
    {
        null => string.Empty,
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        var other => other.ToJsonString()
    };

    private static bool Bool(JsonObject p, string name) => p[name] is JsonValue value
        && (value.TryGetValue<bool>(out var flag) ? flag : value.TryGetValue<int>(out var number) && number != 0);

    private static int Int(JsonObject p, string name) => p[name] is JsonValue value && value.TryGetValue<int>(out var number)
        ? number
        : throw new RpcException(InvalidParams, $"`{name}` must be an integer");

    private static int RadioType(JsonObject p) => Int(p, "type") is var type && type >= 0 && type < HostState.RadioNames.Length
        ? type
        : throw new RpcException(InvalidParams, "unknown radio type");

    // 0 clone, 1 extend, 2 window.
    private static int MiracastMode(JsonObject p) => Int(p, "mode") is var mode && mode is >= 0 and <= 2
        ? mode
        : throw new RpcException(InvalidParams, "unknown Miracast mode");

    // The get/set word of a method name: `get_x`, `a.getX`, `a.get.x`, `a.setX`, `set_x`.
    [GeneratedRegex(@"(?:^|[._])([GgSs]et)(?=[A-Z_.]|$)")]
    private static partial Regex AccessorWord();
}
