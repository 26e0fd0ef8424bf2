using System.Text.Json;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// 解析 radioState GetState RPC 的业务载荷、状态。
/// 协议边界：host 的 JSON-RPC response envelope 先经 result/code/data 解包。
/// 状态约束：只根据共享载荷结构决定状态，不依赖 UI 模型或连接生命周期状态。
/// 失败语义：缺少 state 字段或形状不认识时视为 false。
/// </summary>
internal static class SmartShareRadioStateProtocol {
    internal static bool Parse(string response) {
        // Malformed JSON throws JsonException here; it is not caught.
        using var document = JsonDocument.Parse(response);
        var payload = SmartShareRpcResponseProtocol.UnwrapPayload(document.RootElement);
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("state", out var state)) {
            return false;
        }

        // A number means on only when nonzero. Fractions and values outside Int32 fail TryGetInt32
        // and read as off.
        return state.ValueKind switch {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => state.TryGetInt32(out var value) && value != 0,
            _ => false
        };
    }
}
