/*
 * Unwraps a SmartShare JSON-RPC response: it drops the outer result wrapper, then returns the data
 * element only when a successful code/data/message envelope is found. The radio-state parser calls
 * it first and reads its business fields from the returned element.
 */
using System.Text.Json;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// JSON-RPC response envelope、结果对象语义。
/// 协议边界：解析 SmartShare host 的 result/code/data/message 包装。
/// 状态约束：只做载荷解包，不缓存连接状态，也不解释具体业务字段。
/// 失败语义：非成功 code 或非对象形状时原样返回候选元素。
/// </summary>
internal static class SmartShareRpcResponseProtocol {
    public static JsonElement UnwrapPayload(JsonElement root) {
        // A root with no result property, or a root that is not an object (such as an array),
        // becomes the candidate unchanged.
        var candidate = root.ValueKind == JsonValueKind.Object &&
                        root.TryGetProperty("result", out var result)
            ? result
            : root;
        // All three keys must be present. For example, {"code":0,"data":{}} without message is
        // returned whole rather than unwrapped.
        if (candidate.ValueKind == JsonValueKind.Object &&
            candidate.TryGetProperty("code", out var code) &&
            candidate.TryGetProperty("data", out var data) &&
            candidate.TryGetProperty("message", out _) &&
            IsSuccessCode(code)) {
            return data;
        }

        return candidate;
    }

    /// <summary>
    /// Accepts 0 or "0". Any other value, or a null or boolean code, counts as failure, so the
    /// caller gets the whole envelope.
    /// </summary>
    private static bool IsSuccessCode(JsonElement code) {
        return code.ValueKind switch {
            JsonValueKind.String => int.TryParse(code.GetString(), out var value) && value == 0,
            JsonValueKind.Number => code.TryGetInt32(out var value) && value == 0,
            _ => false
        };
    }
}
