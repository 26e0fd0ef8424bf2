// Stand-in (PcHost): how the PC business, IoT and remote-control services answer what the main program's web bridge
// sends, from the state's `settings`: the account (get_login_info, request_login from `account`, request_logout), the
// privacy SDK (`privacy.*`, kept under `privacy`), the voiceprint enrolment (get_microphone_status from its setting,
// set_start_enroll pushing progress to 100 and recording the sample), register_* subscriptions (acknowledged). Their
// events go to every pipe registered with register_ui_business_callback, iot.RegisterEventCallback or
// lyra.remotecontrol.Callback ({endpoint}) as LansaRaClientCallback.OnJsonEvent({"jsonrpc","method","params"}),
// `params` being the {code, data, message} answer; the control line `business <method> <response-json>` pushes one.
using System.Text.Json.Nodes;

namespace PcHost;

internal sealed partial class Dispatcher
{
    private const string LoginInfo = "get_login_info";
    private readonly EventPusher _businessPusher = new();

    private void AddWebBridgeRules()
    {
        foreach (var method in new[] { "register_ui_business_callback", "iot.RegisterEventCallback", "lyra.remotecontrol.Callback" })
        {
            _businessRules[method] = RegisterBusinessCallback;
        }

        _businessRules["request_login"] = _ => SetLoggedIn(true);
        _businessRules["request_logout"] = _ => SetLoggedIn(false);
        _businessRules["privacy.is_authorized"] = p => new JsonObject { ["authorized"] = Privacy()["accepted"]?[Text(p, "app_id")]?.GetValue<string>() == Text(p, "privacy_version") };
        _businessRules["privacy.accept"] = p => { Privacy()["accepted"]![Text(p, "app_id")] = Text(p, "privacy_version"); return null; };
        _businessRules["privacy.refuse"] = p => { ((JsonObject)Privacy()["accepted"]!).Remove(Text(p, "app_id")); return null; };
        _businessRules["privacy.is_internet_available"] = _ => new JsonObject { ["available"] = Privacy()["internetAvailable"]?.DeepClone() ?? true };
        _businessRules["privacy.set_tracking"] = p => { Privacy()["tracking"] = Bool(p, "enable"); return null; };
        _businessRules["get_microphone_status"] = _ => PushAnswer("get_microphone_status", _state.Settings["get_microphone_status"]?.DeepClone() ?? new JsonObject { ["mic_status"] = 1, ["delay_time"] = 20 });
        _businessRules["set_start_enroll"] = _ => StartEnroll();
        _businessRules["set_cancel_enroll"] = _ => null;
        _businessRules["set_clear_enroll_train_data"] = _ => { _state.Settings["get_enroll_train_data"] = new JsonObject { ["result"] = 0 }; return null; };
    }

    // Subscriptions of the page (register_*) that the services feed through the callback pipe.
    private static bool IsSubscription(string method) => method.StartsWith("register_", StringComparison.Ordinal);

    private JsonNode? RegisterBusinessCallback(JsonObject p)
    {
        var endpoint = Text(p, "endpoint");
        if (endpoint.Length > 0)
        {
            _businessPusher.Register(endpoint, endpoint, []);
        }

        return null;
    }

    private JsonNode SetLoggedIn(bool loggedIn)
    {
        var info = loggedIn
            ? (_state.Settings["account"]?.DeepClone() as JsonObject ?? new JsonObject())
            : new JsonObject();
        info["is_login"] = loggedIn ? 1 : 0;
        _state.Settings[LoginInfo] = info.DeepClone();
        PushBusiness("register_login_changed", info.DeepClone());
        return info;
    }

    // Enrolment runs to 100 percent in two steps and leaves a recorded sample.
    private JsonNode? StartEnroll()
    {
        var mic = _state.Settings["get_microphone_status"]?["mic_status"]?.GetValue<int>() ?? 1;
        foreach (var progress in new[] { 50, 100 })
        {
            PushBusiness("set_start_enroll", new JsonObject { ["dw_progress"] = progress, ["dw_result"] = progress == 100 ? 1 : 0, ["dw_noise"] = 0, ["mic_result"] = mic });
        }

        _state.Settings["get_enroll_train_data"] = new JsonObject { ["result"] = 1 };
        return null;
    }

    private JsonNode PushAnswer(string method, JsonNode data)
    {
        PushBusiness(method, data.DeepClone());
        return data;
    }

    private JsonObject Privacy()
    {
        if (_state.Settings["privacy"] is not JsonObject privacy)
        {
            _state.Settings["privacy"] = privacy = [];
        }

        if (privacy["accepted"] is not JsonObject)
        {
            privacy["accepted"] = new JsonObject();
        }

        return privacy;
    }

    private int PushBusiness(string method, JsonNode? data) =>
        _businessPusher.Push(method, new JsonObject { ["code"] = 0, ["data"] = data ?? new JsonObject(), ["message"] = string.Empty });

    // Control line `business <method> <response-json>`: the response as the service pushes it.
    private void PushBusinessLine(string rest)
    {
        var parts = rest.Split(' ', 2, StringSplitOptions.TrimEntries);
        int count;
        lock (_state)
        {
            count = _businessPusher.Push(parts[0], parts.Length > 1 ? JsonNode.Parse(parts[1]) : null);
        }

        Program.Log($"business event {parts[0]} -> {count} client(s)");
    }
}
