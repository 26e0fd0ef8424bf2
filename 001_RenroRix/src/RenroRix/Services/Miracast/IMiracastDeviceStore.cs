using RenroRix.Services.SmartShare;

namespace RenroRix.Services.Miracast;

/// <summary>
/// Synchronous device-state store contract consumed by Miracast WebView commands.
/// Miracast WebView 命令消费的同步设备状态 store 契约。
/// </summary>
internal interface IMiracastDeviceStore
{
    /// <summary>
    /// Returns one immutable device snapshot, or null when the device id is invalid/unknown.
    /// 返回单设备不可变快照；设备 id 无效或未知时返回 null。
    /// </summary>
    MiracastDeviceSnapshot? Find(string deviceId);

    /// <summary>
    /// Marks one device as currently opening.
    /// 将单设备标记为正在打开。
    /// </summary>
    void SetOpening(string deviceId, MiracastProjectionMode mode);

    /// <summary>
    /// Marks one device as connected and optionally remembers its preferred mode.
    /// 将单设备标记为已连接，并可选择是否记住偏好模式。
    /// </summary>
    void SetConnected(string deviceId, MiracastProjectionMode mode, bool rememberMode = true);

    /// <summary>
    /// Marks one device as failed and records the native status text.
    /// 将单设备标记为失败，并记录原生状态文本。
    /// </summary>
    void SetError(string deviceId, string statusText);

    /// <summary>
    /// Marks one device as disconnected and updates native dialog ownership.
    /// 将单设备标记为断开，并更新原生弹窗归属。
    /// </summary>
    void SetDisconnected(string deviceId, bool error, string statusText);
}
