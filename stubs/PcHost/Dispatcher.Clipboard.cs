// Stand-in (PcHost): how LansaRaHost serves the clipboard-history helper (relayBox clipboardSync) from the state's
// `clipboard` list: showing the list pushes it as thumbnailDataList, paste/copy/openRemoteUrl answer with a
// requestResult event (errorType 4, file not exist, for an item whose file is gone, which then leaves the list),
// delete removes the item and pushes the new list. Items are keyed by (seqId, deviceId).
using System.Text.Json.Nodes;

namespace PcHost;

internal sealed partial class Dispatcher
{
    private const string ClipboardSwitch = "clipboardSync";
    private const string ThumbnailDataList = "smartshare.relayBox.event.clipboardSync.thumbnailDataList";
    private const string RequestResult = "smartshare.relayBox.event.clipboardSync.requestResult";
    private const int FileNotExist = 4;

    private JsonObject ShowClipboardList(JsonObject p)
    {
        if (!p.ContainsKey("open") || Bool(p, "open"))
        {
            PushClipboardList();
        }

        return [];
    }

    private JsonObject ClipboardRequest(JsonObject p)
    {
        var (item, seqId, deviceId) = FindClipboardItem(p);
        var fileGone = item["fileExists"] is JsonValue exists && exists.TryGetValue<bool>(out var flag) && !flag;
        _pusher.Push(RequestResult, new JsonObject { ["seqId"] = seqId, ["deviceId"] = deviceId, ["errorType"] = fileGone ? FileNotExist : 0 });
        if (fileGone)
        {
            _state.Clipboard.Remove(item);
        }

        return [];
    }

    private JsonObject DeleteClipboardItem(JsonObject p)
    {
        _state.Clipboard.Remove(FindClipboardItem(p).Item);
        PushClipboardList();
        return [];
    }

    private (JsonObject Item, int SeqId, string DeviceId) FindClipboardItem(JsonObject p)
    {
        var seqId = Int(p, "seq_id");
        var deviceId = Text(p, "device_id");
        var item = _state.Clipboard.OfType<JsonObject>().FirstOrDefault(i => Int(i, "seqId") == seqId && Text(i, "deviceId") == deviceId)
            ?? throw new RpcException(InvalidParams, $"no clipboard item {seqId} from {deviceId}");
        return (item, seqId, deviceId);
    }

    private void PushClipboardList() => _pusher.Push(ThumbnailDataList, new JsonObject { ["list"] = _state.Clipboard.DeepClone() });
}
