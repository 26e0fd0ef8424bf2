// Stand-in (PcHost): the car's auto-connect switch on the device page of the Control Center flyout. The host answers
// smartshare.netcollab.getAutoConnectCar with {state} and takes smartshare.netcollab.setAutoConnectCar {autoConnected}.
// The pad-share edge window's choice, smartshare.padshare.mouseTrigger.confirmShare {deviceId}: a known device with the
// padShare feature can start; the host pushes mouseTrigger.confirmResult and, when it starts, connectResult and
// triggerWindowClose.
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
