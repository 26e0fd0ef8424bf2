// Stand-in (PcHost): the car's auto-connect switch on the device page of the Control Center flyout. The host answers
// smartshare.netcollab.getAutoConnectCar with {state} and takes smartshare.netcollab.setAutoConnectCar {autoConnected}.
// The pad-share edge window's choice, smartshare.padshare.mouseTrigger.confirmShare {deviceId}: a known device with the
// padShare feature can start; the host pushes mouseTrigger.confirmResult and, when it starts, connectResult and
// triggerWindowClose.
// The earphone page's auto-flow switch lives in the earphone's device entry (found by its localId): `autoFlowSupported`
// answers isSupportAutoFlowPod {support}, `autoFlow` answers isEnableAutoFlow {enable} and keeps enableAutoFlow {enable}.
using System.Text.Json.Nodes;

namespace PcHost;

internal sealed partial class Dispatcher
{
    private void AddFlyoutRules()
    {
        _smartShareRules["smartshare.netcollab.setAutoConnectCar"] = p =>
        {
            Merge("smartshare.netcollab.getAutoConnectCar", new JsonObject { ["state"] = Bool(p, "autoConnected") });
            return [];
        };
        _smartShareRules["smartshare.padshare.mouseTrigger.confirmShare"] = ConfirmPadShareMouse;
        _smartShareRules["smartshare.earphone.devices.isSupportAutoFlowPod"] = p => new JsonObject { ["support"] = Bool(Earphone(p), "autoFlowSupported") };
        _smartShareRules["smartshare.earphone.devices.isEnableAutoFlow"] = p => new JsonObject { ["enable"] = Bool(Earphone(p), "autoFlow") };
        _smartShareRules["smartshare.earphone.devices.enableAutoFlow"] = p =>
        {
            var earphone = Earphone(p);
            if (!Bool(earphone, "autoFlowSupported"))
            {
                return new JsonObject { ["ok"] = false, ["error"] = "auto flow is not supported" };
            }

            earphone["autoFlow"] = Bool(p, "enable");
            return [];
        };
    }

    private JsonObject Earphone(JsonObject p)
    {
        var localId = Int(p, "localId");
        return _state.FindDevice(d => d["localId"] is JsonValue value && value.TryGetValue<int>(out var known) && known == localId)
            ?? throw new RpcException(InvalidParams, "unknown earphone: " + localId);
    }

    private JsonObject ConfirmPadShareMouse(JsonObject p)
    {
        const string MouseTrigger = "smartshare.padshare.event.mouseTrigger.";
        var deviceId = Text(p, "deviceId");
        var canStart = _state.FindDevice(deviceId)?["features"] is JsonArray features
            && features.Any(feature => feature?.GetValue<string>() == "padShare");
        _pusher.Push(MouseTrigger + "confirmResult", new JsonObject { ["deviceId"] = deviceId, ["canStart"] = canStart });
        if (canStart)
        {
            _pusher.Push(MouseTrigger + "connectResult", new JsonObject { ["success"] = true });
            _pusher.Push(MouseTrigger + "triggerWindowClose", null);
        }

        return [];
    }
}
