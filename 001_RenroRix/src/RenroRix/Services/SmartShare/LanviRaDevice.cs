namespace RenroRix.Services.SmartShare;

/// <summary>
/// 发现到的 LanviRa 设备
/// </summary>
public sealed class LanviRaDevice
{
    /// <summary>
    /// 设备名
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// 设备 ID（掩码）
    /// </summary>
    public uint Id { get; init; }

    /// <summary>
    /// 设备地址
    /// </summary>
    public long Address { get; init; }

    /// <summary>
    /// 信号强度（dBm）
    /// </summary>
    public int Rssi { get; set; }

    /// <summary>
    /// 设备类型（0=PC, 1=Phone, 2=Pad）
    /// </summary>
    public int DeviceType { get; init; }

    /// <summary>
    /// 发送状态
    /// </summary>
    public int SendState { get; init; }

    /// <summary>
    /// 接收状态
    /// </summary>
    public int ReceiveState { get; init; }

    /// <summary>
    /// 负载类型
    /// </summary>
    public int PayloadType { get; init; }

    /// <summary>
    /// 是否已发现
    /// </summary>
    public bool Discovered { get; init; }

    /// <summary>
    /// 是否强制显示
    /// </summary>
    public bool ForceShow { get; init; }

    /// <summary>
    /// 与当前设备是否忙碌
    /// </summary>
    public bool BusyWithMe { get; init; }

    /// <summary>
    /// 是否离线
    /// </summary>
    public bool Offline { get; init; }

    /// <summary>
    /// LanviRa 原生设置中的置顶标记。
    /// </summary>
    public bool Pinned { get; init; }

    /// <summary>
    /// 设备 ID（原始）
    /// </summary>
    public string DeviceId { get; init; } = "";

    /// <summary>
    /// 设备 ID（哈希）
    /// </summary>
    public string IdHash { get; init; } = "";

    /// <summary>
    /// 模型名称
    /// </summary>
    public string ModelName { get; init; } = "";

    /// <summary>
    /// 是否是帐号投屏中的同帐号设备
    /// </summary>
    public bool SameAccount { get; init; }

    /// <summary>
    /// 是否支持 LanviRa2nd
    /// </summary>
    public bool CanUseLanviRa2nd { get; init; }

    /// <summary>
    /// 来源（Lyra 或 LanviRa）
    /// </summary>
    public string Source { get; init; } = "lanvira";

    /// <summary>
    /// 是否由 Lyra 帐号服务发现。
    /// </summary>
    public bool FoundByLyraService { get; init; }

    /// <summary>
    /// 是否在 Lyra 广播中发现。
    /// </summary>
    public bool FoundByLyraBroadcast { get; init; }

    /// <summary>
    /// 是否可用 WLAN。
    /// </summary>
    public bool CanUseWlan { get; init; }

    /// <summary>
    /// True when either SameAccount is set or the Lyra account service reported the device, so a
    /// device found only by that service counts as same-account even with SameAccount false. Rssi
    /// is the only property with a public setter; both inputs here are fixed at initialisation.
    /// </summary>
    public bool IsSameAccountDevice => SameAccount || FoundByLyraService;
}
