// Stand-in (PcHost): how the PC business service serves the Control Center on mi_pc_business_thrift. The set
// methods keep what they are sent in the entry of their get method (eye protection's two views share on_off,
// noise suppression lives in get_meeting_assistant_settings) and push the matching register_*_change event with a
// {code, data} body; set_workLoad_mode refuses Decepticon while get_workLoad_mode_decepticon_enable is off and
// marks the first power-save set; the quick-action entries count their calls.
using System.Text.Json.Nodes;

namespace PcHost;

internal sealed partial class Dispatcher
{
    private const string MeetingSettings = "get_meeting_assistant_settings";

    private void AddControlCenterRules()
    {
        _businessRules["set_eye_protection"] = p => SetEyeProtection(p, "get_eye_protection");
        _businessRules["set_eye_protection_type"] = p => SetEyeProtection(p, "get_eye_protection_type");
        _businessRules["set_center_portrait"] = p => Push("register_center_portrait_change", Merge("get_center_portrait", p));
        _businessRules["set_ai_noise_canceling_mode"] = p => Push(
            "register_ai_noise_canceling_mode_change",
            Merge(MeetingSettings, new JsonObject { ["ai_noise_canceling_mode"] = Int(p, "mode") }));
        _businessRules["set_spk_noise_canceling_mode"] = p => Push(
            "register_spk_noise_canceling_mode_change",
            Merge(MeetingSettings, new JsonObject { ["spk_noise_canceling_mode"] = Bool(p, "on") ? 1 : 0 }));
        _businessRules["set_workLoad_mode"] = SetWorkLoadMode;
        _businessRules["is_support_longbatterylife_and_intelligent"] = _ => _state.Settings["is_support_longbatterylife_and_intelligent"]?.DeepClone();
        _businessRules["register_open_system_optimization"] = CountCall("register_open_system_optimization");
        _businessRules["jump_system_accelerate"] = CountCall("jump_system_accelerate");
    }

    private JsonObject SetEyeProtection(JsonObject p, string getKey)
    {
        var stored = Merge(getKey, p);
        foreach (var other in new[] { "get_eye_protection", "get_eye_protection_type" }.Where(key => key != getKey))
        {
            Merge(other, new JsonObject { ["on_off"] = stored["on_off"]?.DeepClone() });
        }

        return Push("register_eye_protection_change", stored);
    }

    private JsonObject SetWorkLoadMode(JsonObject p)
    {
        var mode = Int(p, "mode");
        var decepticon = _state.Settings["get_workLoad_mode_decepticon_enable"] as JsonObject ?? [];
        if (mode is not (>= 0 and <= 3 or 10 or 11) || (mode == 3 && !Bool(decepticon, "enable")))
        {
            return new JsonObject { ["result"] = 0 };
        }

        if (mode == 11)
        {
            Merge("get_first_set_powersave", new JsonObject { ["result"] = 1 });
        }

        Push("register_workLoad_mode_change", Merge("get_workLoad_mode", new JsonObject { ["mode"] = mode }));
        return new JsonObject { ["result"] = 1 };
    }

    private Func<JsonObject, JsonNode?> CountCall(string method) => _ =>
    {
        var calls = _state.Settings[method] is JsonObject stored ? Int(stored, "calls") + 1 : 1;
        return Merge(method, new JsonObject { ["calls"] = calls });
    };

    // Merges values into the settings entry under key and returns (a copy of) the entry.
    private JsonObject Merge(string key, JsonObject values)
    {
        if (_state.Settings[key] is not JsonObject stored)
        {
            _state.Settings[key] = stored = [];
        }

        foreach (var (name, value) in values)
        {
            stored[name] = value?.DeepClone();
        }

        return (JsonObject)stored.DeepClone();
    }

    private JsonObject Push(string eventName, JsonObject data)
    {
        _pusher.Push(eventName, new JsonObject { ["code"] = 0, ["data"] = data.DeepClone(), ["message"] = string.Empty });
        return data;
    }
}
