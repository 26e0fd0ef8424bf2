using System.Text.Json.Nodes;

namespace RenroRix.WebView;
using System.Text.Json;

/// <summary>
/// Query mode identifier for JavaScript/host request-response messages.
/// </summary>
public enum QueryMode
{
    /// <summary>
    /// Request is 0, so an unset mode reads as Request rather than Cancel.
    /// </summary>
    Request = 0,
    Cancel = 1
}

/// <summary>
/// Native host intent identifier used by WebView-driven top-level navigation.
/// </summary>
public enum WebIntent
{
    // none
    None = -1,

    // 打开设置页面「外接显示器设置」
    OpenDisplaySetting = 0,

    // 打开设置页面关闭/开启「眼保护」
    // 已被桥接复用，disused
    /** @deprecated moved to bridge */
    TurnOnEyeProtection = 1,

    // 已被桥接复用，disused
    /** @deprecated moved to bridge */
    TurnOffEyeProtection = 2,

    // 驱动管家「扫描更新」
    ScanDrivers = 3,

    // 跳转客服号搜索 电脑管家
    OpenServiceSearchFromComputer = 4,

    // 跳转客服号搜索 驱动管家
    OpenServiceSearchFromDriver = 5,

    // 跳转问题反馈 驱动管家
    OpenFeedbackFromDriver = 6,

    // 执行修复问题
    RepairSelectedDrivers = 7,

    // 跳转到驱动管家
    OpenDriverPage = 8,

    // 重启机器
    RestartMachine = 9,

    // 安装bios
    InstallBios = 10,

    // 打开会议助手
    OpenMeetingAssistant = 11,

    /// <summary>
    /// From here the numbers skip values (12, 18, 19, 21, 23 and so on), and each existing number
    /// must keep its meaning.
    /// </summary>
    OpenSettingFunctionKeySelect = 12,

    // 打开设置 - 电池与性能
    OpenBatteryManagement = 18,

    // 打开设置-高级功能-互联-跨端复制
    OpenSettingClipboard = 19,

    // 垃圾清理扫描文件
    ScanJunkFiles = 21,

    // 系统加速
    OpenSystemAccelerate = 23,

    // 疾速模式
    OpenPerformanceMode = 25,

    // 摄像头快速设置
    OpenReplacementAssistant = 28,

    // 打开远程协助
    OpenRemoteControl = 29,

    // 打开智能客服 && 问题反馈
    OpenFeedbackSubmit = 31,

    // 打开设置页面
    OpenSettingPage = 32,
    /** @deprecated redundant semantics */
    OpenSettings = 32,

    // 硬件监控 - 打开左侧的详细参数界面
    OpenDetailedParameterPage = 33,

    // 打开关于页面
    OpenAboutPage = 34,

    // 检查更新
    CheckUpdate = 35,

    // 跨端功能设置
    Interoperability = 36,

    // 打开设备工具箱
    OpenToolBox = 37,

    /// <summary>
    /// OpenSettingPage and OpenSettings above share the value 32, so converting 32 to a name can
    /// yield either of them.
    /// </summary>
    OpenFeedbackFromSuperElteria = 38,
    // ------- 互联-跳转页面区域--------
    // 互联设置
    InterconnectSettings = 1000,

    // 互联-LanviRa
    InterconnectLanviRaSettings = 1001,

    // 互联-投屏
    InterconnectMiracastSettings = 1002,

    // 互联-智能桌面
    InterconnectSmartDesktopSettings = 1003,

    // 互联-设备互联
    InterconnectNetCollabSettings = 1004,

    // 互联-传屏
    InterconnectPadShareSettings = 1005,

    // 互联-剪贴板
    InterconnectClipboardSettings = 1006,

    // IOT
    OpenIOTSetting = 1010,
    /// <summary>
    /// OpenLogoutConfirm is 1011, right after OpenIOTSetting at 1010, and the login intents start
    /// separately at 1100.
    /// </summary>
    OpenLogoutConfirm = 1011,
    OpenLoginSetting = 1100,
    OpenLoginSettingUpdate = 1101,
    OpenLoginSettingCheckUpdate = 1102,
}
