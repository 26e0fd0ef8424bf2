// Stand-in (PcHost): the car's auto-connect switch on the device page of the Control Center flyout. The host answers
// smartshare.netcollab.getAutoConnectCar with {state} and takes smartshare.netcollab.setAutoConnectCar {autoConnected}.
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
    }
}
