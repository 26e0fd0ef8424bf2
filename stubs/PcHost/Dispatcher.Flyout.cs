// Stand-in (PcHost): the car's auto-connect switch on the device page of the Control Center flyout. The host answers
// smartshare.netcollab.getAutoConnectCar with {state} and takes smartshare.netcollab.setAutoConnectCar {autoConnected}.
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
        var copy = _state.DevicesJson().OfType<JsonObject>()
            .FirstOrDefault(d => d["localId"] is JsonValue value && value.TryGetValue<int>(out var known) && known == localId);
        return _state.FindDevice(copy is null ? string.Empty : HostState.IdOf(copy))
            ?? throw new RpcException(InvalidParams, "unknown earphone: " + localId);
    }
}
