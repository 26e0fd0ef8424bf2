// Stand-in (PcHost): what the host does with the answers to its prompts. An `smartshare.nfcShare.event.arrived` pushed
// by a control line leaves its touch files waiting (settings `smartshare.nfcShare.touchFiles`) until
// smartshare.nfcShare.receiveTouchFiles (pushes `…succeeded` with the arrival's device) or rejectTouchFiles takes them;
// smartshare.firewall.repair mends the rules and pushes `smartshare.firewall.event.promptRepair {show: false}`.
using System.Text.Json.Nodes;

namespace PcHost;

internal sealed partial class Dispatcher
{
    private const string NfcShareArrived = "smartshare.nfcShare.event.arrived";
    private const string TouchFiles = "smartshare.nfcShare.touchFiles";

    private void AddPromptRules()
    {
        _smartShareRules["smartshare.nfcShare.receiveTouchFiles"] = _ => TakeTouchFiles("smartshare.nfcShare.event.succeeded");
        _smartShareRules["smartshare.nfcShare.rejectTouchFiles"] = _ => TakeTouchFiles(null);
        _smartShareRules["smartshare.firewall.repair"] = _ =>
        {
            _pusher.Push("smartshare.firewall.event.promptRepair", new JsonObject { ["show"] = false });
            return [];
        };
    }

    // Called for each pushed event line.
    private void KeepPromptState(string method, JsonNode? parameters)
    {
        if (method == NfcShareArrived)
        {
            _state.Settings[TouchFiles] = parameters?.DeepClone() ?? new JsonObject();
        }
    }

    private JsonObject TakeTouchFiles(string? pushed)
    {
        if (_state.Settings[TouchFiles] is not JsonObject files)
        {
            return new JsonObject { ["ok"] = false, ["error"] = "no touch files are waiting" };
        }

        _state.Settings.Remove(TouchFiles);
        if (pushed is not null)
        {
            _pusher.Push(pushed, files);
        }

        return [];
    }
}
