/*
 * Builds JSON-RPC 2.0 requests and writes them as compact JSON. Create uses an empty params object
 * and id 1 by default. ToJsonString deep-clones Params, because a JsonNode can belong to only one
 * parent.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroRix.Services.SmartShare;

public sealed record JsonRpcRequest(string JsonRpc, string Method, JsonNode Params, long Id)
{
    public static JsonRpcRequest Create(string method, JsonNode? parameters = null, long id = 1) =>
        new(JsonRpc: "2.0", Method: method, Params: parameters ?? new JsonObject(), Id: id);

    public string ToJsonString()
    {
        var request = new JsonObject
        {
            ["jsonrpc"] = JsonRpc,
            ["method"] = Method,
            ["params"] = Params?.DeepClone() ?? new JsonObject(),
            ["id"] = Id
        };

        return request.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }
}
