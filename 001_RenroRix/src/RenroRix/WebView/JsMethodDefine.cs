using System.Threading;

namespace RenroRix.WebView;

public static class JsMethodDefine
{
    private static long _registerOpenSystemOptimizationId;
    private static long _registerOpenSetPageId;

    /// <summary>
    /// 事件标识 - 主页面标签变化
    /// </summary>
    public const string kMainTabChange = "main_tab_change";
    
    /// <summary>
    /// 事件标识 - 窗口最小化
    /// </summary>
    public const string kWindowEventMinimize = "window_event_minimize";
    
    /// <summary>
    /// 事件标识 - 窗口关闭
    /// </summary>
    public const string kWindowEventClose = "window_event_close";
    
    /// <summary>
    /// 方法标识 - 注册监听窗口激活状态变化
    /// </summary>
    public const string kRegisterWindowActiveChange = "register_window_active_change";
    /// <summary>
    /// 方法标识 - 设置活动窗口状态
    /// </summary>
    public const string kSetWindowActiveStatus = "set_window_active";
    /// <summary>
    /// 方法标识 - 获取活动窗口状态
    /// </summary>
    public const string kGetWindowActiveStatus = "get_window_active_status";
    /// <summary>
    /// 方法标识 - 设置最小化到托盘状态
    /// </summary>
    public const string kSetMinimizeToTray = "set_minimize_to_tray_status";
    /// <summary>
    /// 方法标识 - 获取最小化到托盘状态
    /// </summary>
    public const string kGetMinimizeToTray = "get_minimize_to_tray_status";
    /// <summary>
    /// 方法标识 - 注册关闭应用Action
    /// </summary>
    public const string kRegisterCloseClientWindow="register_close_client_window";
    /// <summary>
    /// 方法标识 - 关闭应用
    /// </summary>
    public const string kCloseClientWindow="close_client_window";
    
   // 方法标识 - 设置登录Cookie
   public const string kSetLoginCookie = "set_login_cookies";
   // 方法标识 - 删除登录Cookie
   public const string kDeleteLoginCookie = "delete_login_cookies";
   // 方法标识 - 请求登录
   public const string kRequestLogin = "request_login";
   // 方法标识 - 请求登出
   public const string kRequestLogout = "request_logout";
   // 方法标识 - 注册登录状态变化
   public const string kRegisterLoginChanged = "register_login_changed";
   // 方法标识 - 获取登录信息
   public const string kGetLoginInfo = "get_login_info";
   // 方法标识 - 注册网络状态变化
   public const string kRegisterNetworkChange = "register_network_change";
   // 方法标识 - 获取网络状态
   public const string kGetNetworkStatus = "get_network_status";
   // 获取App Version
   public const string kGetAppVersion = "get_app_version";
   // 是否展示快捷键
    public const string kNeedShowMacroKey = "need_show_macrokey";
    // 打开快捷键
    public const string kShowMacroKey = "open_macrokey";
    
    // app-store应用市场 start
    /// <summary>
    /// 方法标识 - 获取设备服务状态
    /// </summary>
    public const string kGetMiDeviceServiceStatus = "get_mi_device_service_status";

    /// <summary>
    /// 方法标识 - 注册设备服务状态变更
    /// </summary>
    public const string kRegisterMiDeviceServiceStatus = "register_mi_device_service_status_change";

    /// <summary>
    /// 方法标识 - 修复设备服务
    /// </summary>
    public const string kRepairMiDeviceService = "repair_mi_device_service";

    /// <summary>
    /// 方法标识 - 获取智能温控状态
    /// </summary>
    public const string kGetIntelligentTemperatureStatus = "get_intelligent_temperature_status";

    /// <summary>
    /// 方法标识 - 注册智能温控状态变更
    /// </summary>
    public const string kRegisterIntelligentTemperatureStatusChange = "register_intelligent_temperature_status_change";

    /// <summary>
    /// 方法标识 - 下载反馈诊断报告
    /// </summary>
    public const string kRequestDeviceLog = "request_device_log";

    /// <summary>
    /// 方法标识 - 获取应用闪退监测与修复
    /// </summary>
    public const string kGetApplicationAnomalyMonitoringAndRepair = "get_application_anomaly_monitoring_and_repair";

    /// <summary>
    /// 方法标识 - 设置应用闪退监测与修复
    /// </summary>
    public const string kSetApplicationAnomalyMonitoringAndRepair = "set_application_anomaly_monitoring_and_repair";

    /// <summary>
    /// 方法标识 - 获取异常重启环境恢复
    /// </summary>
    public const string kGetAbnormalRestartEnvironmentRecovery = "get_abnormal_restart_environment_recovery";

    /// <summary>
    /// 方法标识 - 设置异常重启环境恢复
    /// </summary>
    public const string kSetAbnormalRestartEnvironmentRecovery = "set_abnormal_restart_environment_recovery";
    
    /// <summary>
    /// 方法标识 - 获取应用市场状态
    /// </summary>
    public const string kGetAppStoreState = "get_app_store_state";

    /// <summary>
    /// 方法标识 - 下载应用市场
    /// </summary>
    public const string kDownloadAppStore = "download_app_store";

    /// <summary>
    /// 方法标识 - 取消下载应用市场
    /// </summary>
    public const string kCancelDownloadAppStore = "cancel_download_app_store";

    /// <summary>
    /// 方法标识 - 安装应用市场
    /// </summary>
    public const string kInstallAppStore = "install_app_store";

    /// <summary>
    /// 方法标识 - 打开应用市场
    /// </summary>
    public const string kOpenAppStore = "open_app_store";

    /// <summary>
    /// 方法标识 - 获取换机助手状态
    /// </summary>
    public const string kGetReplacementAssistantState = "get_replacement_assistant_state";

    /// <summary>
    /// 方法标识 - 下载换机助手
    /// </summary>
    public const string kDownloadReplacementAssistant = "download_replacement_assistant";

    /// <summary>
    /// 方法标识 - 取消下载换机助手
    /// </summary>
    public const string kCancelDownloadReplacementAssistant = "cancel_download_replacement_assistant";
    
    /// <summary>
    /// 方法标识 - 安装换机助手
    /// </summary>
    public const string kInstallReplacementAssistant = "install_replacement_assistant";   
    
    /// <summary>
    /// 方法标识 - 打开换机助手
    /// </summary>
    public const string kOpenReplacementAssistant = "open_replacement_assistant";
    
    // app-store应用市场end

    /// <summary>
    /// 方法标识 - 设置Js日志
    /// </summary>
    public const string kSetJsLog = "set_js_log";
    // 小爱语音助手 start
    /// <summary>
    /// 方法标识 - 设置功能键
    /// </summary>
    public const string kSetFunctionKey = "set_function_key";
    // 方法标识 - 获取功能键
    public const string kGetFunctionKey = "get_function_key";
    // 方法标识 - 获取需要展示小爱的应用列表
    public const string kGetFunctionKeyAppList = "get_app_list_for_function_key";
    // 方法标识 - 注册功能键值发生变化事件
    public const string kRegisterFunctionKeyChanged = "register_function_key_changed";
    // 方法标识 - 恢复默认功能键值
    public const string kResumeDefaultFunctionKey = "resume_default_function_key";

    // 小爱语音助手 end

    /// <summary>
    /// 方法标识 - 设置 - 打开功能键选择
    /// </summary>
    public const string kOpenSettingFunctionKeySelect = "open_setting_function_key_select";
    // 方法标识 - 设置 - 双击托盘
    public const string kSetDoubleClickTrayBtn = "set_double_click_tray_btn";
    // 方法标识 - 设置 - 双击托盘 - 获取配置
    public const string kGetDoubleClickTrayBtn = "get_double_click_tray_btn";
    
    // 方法标识 - 设置 - 退出提醒
    public const string kSetExitWarnBtn = "set_exit_warn_btn";
    // 方法标识 - 设置 - 退出提醒 - 获取配置
    public const string kGetExitWarnBtn = "get_exit_warn_btn";
    // 方法标识 - 设置 - 退出提醒 - 注册监听
    public const string kRegisterExitWarnBtn = "register_exit_warn_btn";
    
    // 设置主题
    public const string kSetTheme = "set_theme";
    public const string kGetTheme = "get_theme";
    
    // 方法标识 - 设置 - 开机启动
    public const string kSetAutoStartEnabled = "set_auto_start_enabled";
    // 方法标识 - 设置 - 开机启动 - 获取配置
    public const string kGetAutoStartEnabled = "get_auto_start_enabled";
    
    // 方法标识 - 设置 - 定位服务
    public const string kGetLocationServiceEnabled = "get_location_service_enabled";

    public const string kOpenLocationServiceSettings = "open_location_service_settings";
    
    // 方法标识 - 设置 - osd
    public const string kGetOsdEnabled = "get_osd_enabled";
    public const string kSetOsdEnabled = "set_osd_enabled";
    public const string kRegisterOsdEnabled = "register_osd_enabled";
    
    public const string kGetOsdCapsLockEnabled = "get_osd_caps_lock_enabled";
    public const string kSetOsdCapsLockEnabled = "set_osd_caps_lock_enabled";
    public const string kRegisterOsdCapsLockEnabled = "register_osd_caps_lock_enabled";
    
    public const string kGetOsdNumLockEnabled = "get_osd_num_lock_enabled";
    public const string kSetOsdNumLockEnabled = "set_osd_num_lock_enabled";
    public const string kRegisterOsdNumLockEnabled = "register_osd_num_lock_enabled";

    // 方法标识 - 设置 - 设置窗口关闭
    public const string kSettingsModalClosed = "settings_modal_closed";
    
    //AI搜索 start
    // 方法标识 - 打开路径选择器设置AI搜索文件路径
    public const string kSelectSearchPath = "select_ai_search_path" ;
    // 方法标识 - 请求AI搜索文件路径
    public const string kRequestSearchPath = "request_ai_search_path";
    // 方法标识 - 重置AI搜索文件路径
    public const string kResetSearchPath = "reset_ai_search_path";
    // 方法标识 - 设置AI搜索快捷键开关状态
    public const string kSetAiSearchSwitchBtn = "set_ai_search_switch_btn";
    // 方法标识 - 获取AI搜索快捷键开关状态
    public const string kGetAiSearchSwitchBtn = "get_ai_search_switch_btn";
    // 方法标识 - 设置AI搜索文件路径（下拉框）
    public const string kSetAiIndexPathOption = "set_ai_index_path_option";
    // 方法标识 - 获取AI搜索文件路径（下拉框）
    public const string kGetAiIndexPathOption = "get_ai_index_path_option";
    // 方法标识 - 设置创建索引时间（下拉框）
    public const string kSetTimingOfCreateIndexOption = "set_timing_of_create_index_option";
    // 方法标识 - 获取创建索引时间（下拉框）
    public const string kGetTimingOfCreateIndexOption = "get_timing_of_create_index_option";
    // 获取AI搜索唤起快捷键
    public const string kGetAiSearchShortCutOption = "get_ai_search_short_cut_option";
    // 设置AI搜索唤起快捷键
    public const string kSetAiSearchShortCutOption = "set_ai_search_short_cut_option";
    //AI搜索 end

    /// <summary>
    /// 方法标识 - 投放电脑侧边栏位置（下拉框）
    /// </summary>
    public const string kScreenMirroringSetPadSidebarPosition = "screen_mirroring_set_pad_sidebar_position";

    /// <summary>
    /// 方法标识 - 获取投放电脑侧边栏位置（下拉框）
    /// </summary>
    public const string kScreenMirroringGetPadSidebarPosition = "screen_mirroring_get_pad_sidebar_position";

    /// <summary>
    /// 方法标识 - 投放电脑画面比例（下拉框）
    /// </summary>
    public const string kSetScreenRatio = "set_screen_ratio";

    /// <summary>
    /// 方法标识 - 获取投放电脑画面比例（下拉框）
    /// </summary>
    public const string kGetScreenRatio = "get_screen_ratio";

    /// <summary>
    /// 方法标识 - 投放电脑音频（下拉框）
    /// </summary>
    public const string kScreenMirroringSetAudio = "screen_mirroring_set_screen_audio";

    /// <summary>
    /// 方法标识 - 获取投放电脑音频（下拉框）
    /// </summary>
    public const string kScreenMirroringGetAudio = "screen_mirroring_get_screen_audio";
    
    public const string kScreenMirroringRegisterAudio = "screen_mirroring_register_screen_audio";

    /// <summary>
    /// 方法标识 - 扩展屏幕侧边栏位置（下拉框）
    /// </summary>
    public const string kScreenExtensionSetPadSidebarPosition = "screen_extension_set_pad_sidebar_position";

    /// <summary>
    /// 方法标识 - 获取扩展屏幕侧边栏位置（下拉框）
    /// </summary>
    public const string kScreenExtensionGetPadSidebarPosition = "screen_extension_get_pad_sidebar_position";
    
    /// <summary>
    /// 方法标识 - 扩展屏幕排列设置
    /// </summary>
    public const string kScreenArrangementBtn = "set_screen_arrangement_btn";
    
    /// <summary>
    /// 方法标识 - 扩展屏幕音频选择（下拉框）
    /// </summary>
    public const string kScreenExtensionSetAudio = "screen_extension_set_screen_audio";

    /// <summary>
    /// 方法标识 - 获取扩展屏幕音频配置（下拉框）
    /// </summary>
    public const string kScreenExtensionGetAudio = "screen_extension_get_screen_audio";
    
    public const string kScreenExtensionRegisterAudio = "screen_extension_register_screen_audio";
    
    /// <summary>
    /// 方法标识 - 设置屏幕边缘连接快捷开关
    /// </summary>
    public const string kSetScreenEdgeShortcutConnectionBtn = "set_screen_edge_shortcut_connection_btn";
    
    /// <summary>
    /// 方法标识 - 获取屏幕边缘连接快捷开关配置
    /// </summary>
    public const string kGetScreenEdgeShortcutConnectionBtn = "get_screen_edge_shortcut_connection_btn";
    
    /// <summary>
    /// 方法标识 - 扩展屏排列设置
    /// </summary>
    public const string kSetScreenArrangementOption = "set_screen_arrangement_option";

    /// <summary>
    /// 方法标识 - 获取扩展屏排列设置
    /// </summary>
    public const string kGetScreenArrangementOption = "get_screen_arrangement_option";
    
    /// <summary>
    /// 方法标识 - 注册扩展屏排列设置监听
    /// </summary>
    public const string kRegisterScreenArrangementOption = "register_screen_arrangement_option";
    
    /// <summary>
    /// 方法标识 - 设置 - 互传 - 设置设备接收名称
    /// </summary>
    public const string kSetDeviceName = "set_device_name";
    /// <summary>
    /// 方法标识 - 设置 - 互传 - 获取设备接收名称
    /// </summary>
    public const string kGetDeviceName = "get_device_name";

    /// <summary>
    /// 方法标识 - 设置 - 互传 - 设置文件接收地址
    /// </summary>
    public const string kSetDownloadPathBtn = "set_download_path_btn";
    /// <summary>
    /// 方法标识 - 设置 - 互传 - 获取设备接收地址
    /// </summary>
    public const string kGetDownloadPath = "get_download_path";
    /// <summary>
    /// 方法标识 - 设置 - 互传 - 注册文件接收地址
    /// </summary>
    public const string kRegisterDownloadPath = "register_download_path";
    
    /// <summary>
    /// 方法标识 - 设置 - 互传 - 开关
    /// </summary>
    public const string kSetLanviRaStatus = "set_lanvira_status";
    public const string kGetLanviRaStatus = "get_lanvira_status";
    
    /// <summary>
    /// 方法标识 - 设置 - 互传 - 控制中心开关
    /// </summary>
    public const string kSetLanviRaControlCenterStatus = "set_lanvira_control_center_status";
    public const string kRegisterLanviRaStatusChange = "register_lanvira_status_change";

    /// <summary>
    /// 方法标识 - 应用接力按钮
    /// </summary>
    public const string kSetApplicationRelayBtn = "set_application_relay_btn";
    
    /// <summary>
    /// 方法标识 - 应用接力按钮 - 配置获取
    /// </summary>
    public const string kGetApplicationRelayBtn = "get_application_relay_btn";
    
    /// <summary>
    /// 方法标识 - 跨设备通知-开关设置
    /// </summary>
    public const string kSetCrossDeviceNotificationBtn = "set_cross_device_notification_btn";
    
    /// <summary>
    /// 方法标识 - 跨设备通知-开关配置获取
    /// </summary>
    public const string kGetCrossDeviceNotificationBtn = "get_cross_device_notification_btn";
    
    /// <summary>
    /// 方法标识 - 耳机互联设置
    /// </summary>
    public const string kSetEarphoneConnectBtn = "set_earphone_connect_btn";
     /// <summary>
     /// 方法标识 - 耳机互联获取
     /// </summary>
    public const string kGetEarphoneConnectBtn = "get_earphone_connect_btn";
    
    /// <summary>
    /// 方法标识 - 共享桌面开关设置
    /// </summary>
    public const string kSetShareDesktopBtn = "set_share_desktop_btn";
    
    /// <summary>
    /// 方法标识 - 共享桌面开关获取
    /// </summary>
    public const string kGetShareDesktopBtn = "get_share_desktop_btn";
    
    /// <summary>
    /// 方法标识 - 共享桌面隐藏标头设置
    /// </summary>
    public const string kSetShareHideTitlebarAndVirtualNaviBtn = "set_share_hide_titlebar_and_virtualnavi_btn";
    
    /// <summary>
    /// 方法标识 - 共享桌面隐藏标头获取
    /// </summary>
    public const string kGetShareHideTitlebarAndVirtualNaviBtn = "get_share_hide_titlebar_and_virtualnavi_btn";

    /// <summary>
    /// 方法标识 - 滑动上滑回到上一个界面设置
    /// </summary>
    public const string kSetShareDesktopBackToPrevious = "set_share_desktop_back_to_previous";
    
    /// <summary>
    /// 方法标识 - 滑动上滑回到上一个界面获取
    /// </summary>
    public const string kGetShareDesktopBackToPrevious = "get_share_desktop_back_to_previous";
    
    /// <summary>
    /// 方法标识 - 滑动上滑回到桌面设置
    /// </summary>
    public const string kSetShareDesktopBackToDesktop = "set_share_desktop_back_to_desktop";
    
    /// <summary>
    /// 方法标识 - 滑动上滑回到桌面获取
    /// </summary>
    public const string kGetShareDesktopBackToDesktop = "get_share_desktop_back_to_desktop";

    /// <summary>
    /// 方法标识 - 滑动下滑回到最近任务设置
    /// </summary>
    public const string kSetShareDesktopCutoverToRecentTasks = "set_share_desktop_cutover_to_recent_tasks";
    
    /// <summary>
    /// 方法标识 - 滑动下滑回到最近任务获取
    /// </summary>
    public const string kGetShareDesktopCutoverToRecentTasks = "get_share_desktop_cutover_to_recent_tasks";
    
    /// <summary>
    /// 方法标识 - 共享桌面恢复为推荐值
    /// </summary>
    public const string kSetShareDesktopDefaultValue = "set_share_desktop_default_value";

    public const string KCheckShortcutKeyConflicts = "check_shortcut_key_conflicts";

    /// <summary>
    /// 方法标识 - 自动连接到车机网络设置
    /// </summary>
    public const string kSetAutoConnectToCarNetworksBtn = "set_auto_connect_to_car_networks_btn";
    
    /// <summary>
    /// 方法标识 - 自动连接到车机网络获取
    /// </summary>
    public const string kGetAutoConnectToCarNetworksBtn = "get_auto_connect_to_car_networks_btn";
    
    /// <summary>
    /// 方法标识 - 注册自动连接到车机网络监听
    /// </summary>
    public const string kRegisterAutoConnectToCarNetworksBtn = "register_auto_connect_to_car_networks_btn";
    
    /// <summary>
    /// 方法标识 - 文件浏览器获取配置
    /// </summary>
    public const string kGetRemoteFileManagerState = "get_remote_file_manager_state";
    
    /// <summary>
    /// 方法标识 - 文件浏览器设置配置
    /// </summary>
    public const string kSetRemoteFileManagerState = "set_remote_file_manager_state";
    
    // app-store IoT平台SDK start
    /// <summary>
    /// 事件标识 - 订阅IoT目标事件回调
    /// </summary>
    public const string kIotRegisterEventCallback = "iot.RegisterEventCallback";
    /// <summary>
    /// 方法标识 - 获取IoT模块启用状态
    /// </summary>
    public const string kIotGetModuleEnable = "iot.get.module.enable";
    /// <summary>
    /// 方法标识 - 获取IoT模块绑定状态
    /// </summary>
    public const string kIotGetBind = "iot.get.module.bind";
    /// <summary>
    /// 方法标识 - 获取设备Wi-Fi连接状态
    /// </summary>
    public const string kIotGetWifiStatus = "iot.get.module.wifi.status";
    /// <summary>
    /// 事件标识 - IoT绑定事件
    /// </summary>
    public const string kIotEventBind = "iot.evt.bind";
    /// <summary>
    /// 事件标识 - IoT解绑事件
    /// </summary>
    public const string kIotEventUnbind = "iot.evt.unbind";
    /// <summary>
    /// 事件标识 - Wi-Fi连接事件
    /// </summary>
    public const string kIotEventConnected = "iot.evt.connected";
    /// <summary>
    /// 事件标识 - 系统唤醒事件
    /// </summary>
    public const string kSystemResume = "system.resume";
    // app-store IoT平台SDK end
    // app-store超级遥控 start
    /// <summary>
    /// 事件标识 - 订阅超级遥控目标事件回调
    /// </summary>
    public const string kRemoteControlRegisterEventCallback = "lyra.remotecontrol.Callback";
    /// <summary>
    /// 事件标识 - 超级遥控连接事件
    /// </summary>
    public const string kRemoteControlEventConnected = "lyra.remotecontrol.evt.connected";
    /// <summary>
    /// 事件标识 - 超级遥控断开连接事件
    /// </summary>
    public const string kRemoteControlEventDisconnected = "lyra.remotecontrol.evt.disconnected";
    
    /// <summary>
    /// 方法标识 - 获取超级遥控远控功能的开关状态
    /// </summary>
    public const string kRemoteControlGetControl = "lyra.remotecontrol.get.control";
    /// <summary>
    /// 方法标识 - 设置超级遥控远控功能的开关状态
    /// </summary>
    public const string kRemoteControlSetControl = "lyra.remotecontrol.set.control";
    /// <summary>
    /// 方法标识 - 获取超级遥控的连接状态
    /// </summary>
    public const string kRemoteControlGetStatus = "lyra.remotecontrol.get.status";

    /// <summary>
    /// 方法标识 - 启动超级遥控应用
    /// </summary>
    public const string kOpenRemoteControl = "open_remote_control";
    public const string kInstallRemoteControl = "install_remote_control";
    public const string kDownloadRemoteControl = "download_remote_control";


    /// <summary>
    /// 方法标识 - 超级遥控授权用户同意联网
    /// </summary>
    public const string kRemoteControlPrivacyAgree = "lyra.privacypolicy.agree";

    /// <summary>
    /// 方法标识 - 超级遥控移除授权
    /// </summary>
    public const string kRemoteControlPrivacyWithdraw = "lyra.privacypolicy.withdraw";

    /// <summary>
    /// 方法标识 - 应用自身发起退出请求
    /// </summary>
    public const string kRemoteControlPcManagerExit = "lyra.pcmanager.exit";
    // app-store超级遥控 end
    
    /// <summary>
    /// 方法标识 - 跨设备剪贴板设置
    /// </summary>
    public const string kSetCrossDeviceClipboardBtn = "set_cross_device_clipboard_btn";

    /// <summary>
    /// 方法标识 - 跨设备剪贴板获取
    /// </summary>
    public const string kGetCrossDeviceClipboardBtn = "get_cross_device_clipboard_btn";

    /// <summary>
    /// 方法标识 - 托盘显示设置
    /// </summary>
    public const string kSetShowClipboardTrayBtn = "set_show_clipboard_tray_btn";

    /// <summary>
    /// 方法标识 - 托盘显示获取
    /// </summary>
    public const string kGetShowClipboardTrayBtn = "get_show_clipboard_tray_btn";

    public const string kSetCrossDeviceClipboardDefaultValue = "set_cross_device_clipboard_default_value";
    
    /// <summary>
    /// 方法标识 - 打开剪贴板快捷键获取
    /// </summary>
    public const string kGetOpenClipboardKey = "get_open_clipboard_key";

    /// <summary>
    /// 方法标识 - 打开剪贴板快捷键设置
    /// </summary>
    public const string kSetOpenClipboardKey = "set_open_clipboard_key";
    
    /// <summary>
    /// 方法标识 - 点击互联提升按钮启动智能闪连蓝牙
    /// </summary>
    public const string kEnableSmartShareBlueTooth = "enable_smart_share_blue_tooth";

    public const string kOpenClipboard = "open_clipboard";

    #region 会议助手
    
    public const string kGetMeetingAssistantSettings = "get_meeting_assistant_settings";


    /// <summary>
    /// 方法标识 - 是否安装会议应用
    /// </summary>
    public const string kGetMeetingAppStatus = "get_meeting_app_status";


    /// <summary>
    /// 方法标识 - 设置麦克风降噪模式
    /// </summary>
    public const string kSetAiNoiseCancelingMode = "set_ai_noise_canceling_mode";

    /// <summary>
    /// 方法标识 - 设置喇叭降噪模式
    /// </summary>
    public const string kSetSpkNoiseCancelingMode = "set_spk_noise_canceling_mode";

    /// <summary>
    /// 方法标识 - 注册麦克风降噪模式变化
    /// </summary>
    public const string kRegisterAiNoiseCancelingModeChange = "register_ai_noise_canceling_mode_change";

    /// <summary>
    /// 方法标识 - 注册喇叭降噪模式变化
    /// </summary>
    public const string kRegisterSpkNoiseCancelingModeChange = "register_spk_noise_canceling_mode_change";
    
    /// <summary>
    /// 方法标识 - 获取录入录音样本
    /// </summary>
    public const string kGetEnrollTrainData = "get_enroll_train_data";

    /// <summary>
    /// 方法标识 - 录入录音样本
    /// </summary>
    public const string kSetStartEnroll = "set_start_enroll";

    /// <summary>
    /// 方法标识 - 取消录入录音样本
    /// </summary>
    public const string kSetCancelEnroll = "set_cancel_enroll";

    /// <summary>
    /// 方法标识 - 清空录入数据
    /// </summary>
    public const string kSetClearEnrollTrainData = "set_clear_enroll_train_data";

    /// <summary>
    /// 方法标识 - 获取麦克风状态
    /// </summary>
    public const string kGetMicrophoneStatus = "get_microphone_status";
    
    /// <summary>
    /// 方法标识 - 获取会议带宽保护
    /// </summary>
    public const string kGetMeetingBandwidthProtection = "get_meeting_bandwidth_protection";

    /// <summary>
    /// 方法标识 - 设置会议带宽保护
    /// </summary>
    public const string kSetMeetingBandwidthProtection = "set_meeting_bandwidth_protection";

    /// <summary>
    /// 方法标识 - 获取离席记录
    /// </summary>
    public const string kGetMeetingDepartureRecord = "get_meeting_departure_record";

    /// <summary>
    /// 方法标识 - 设置离席记录
    /// </summary>
    public const string kSetMeetingDepartureRecord = "set_meeting_departure_record";
    
    /// <summary>
    /// 方法标识 - 监听声纹注册状态
    /// </summary>
    public const string kRegisterEnrollTrainData = "register_enroll_train_data";
    
    public const string kOpenDeviceCenter = "open_device_center";

    #endregion 会议助手

    #region 互传

    public const string kOpenFileTransfer = "open_file_transfer";
    
    public const string kOpenSharedDesktop = "open_shared_desktop";
    
    public const string kOpenScreenMirroring = "open_screen_mirroring";
    
    public const string kOpenMiracastWindowSelect = "open_miracast_window_select";

    public const string kOpenNetworkCollaboration = "open_network_collaboration";
    
    public const string kOpenKeyboardAndMouseShare = "open_keyboard_and_mouse_share";

    public const string kOpenLanviraFileSelector = "open_lanvira_file_selector";
    
    public const string kOpenLanviraDownloadFolder = "smartshare.lanvira.downloadFileExplorer";



    #endregion

    #region 互联服务

    /// <summary>
    /// 方法标识 - 获取智享服务异常状态  
    /// </summary>
    public const string kGetSmartShareNoticeError = "get_smart_share_notice_error";
    
    /// <summary>
    /// 方法标识 - 修复智享服务通知
    /// </summary>
    public const string kFixSmartShareNotice = "fix_smart_share_notice";

    /// <summary>
    /// 方法标识 - 注册智享服务异常状态  
    /// </summary>
    public const string kRegisterSmartShareServiceError = "register_smart_share_service_error";    
    /// <summary>
    /// 方法标识 - 修复智享服务
    /// </summary>
    public const string kFixSmartShareService = "fix_smart_share_service";
    /// <summary>
    /// 方法标识 - 忽略智享服务
    /// </summary>
    public const string kIgnoreSmartShareService = "ignore_smart_share_service";

    public const string kCheckEarphoneConnectionButton = "check_earphone_connection_button";

    #endregion

    /// <summary>
    /// 方法标识 - 优先使用局域网连接
    /// </summary>
    public const string kSetPrioritizeLanConnectionBtn = "set_prioritilize_lan_connectBtn";
    public const string kGetPrioritizeLanConnectionBtn = "get_prioritilize_lan_connectBtn";

    #region 优化

    public const string kRegisterOpenSystemOptimization = "register_open_system_optimization";

    public static long RegisterOpenSystemOptimizationId
    {
        get => Interlocked.Read(ref _registerOpenSystemOptimizationId);
        set => Interlocked.Exchange(ref _registerOpenSystemOptimizationId, value);
    }

    public const string kRegisterOpenSetPage = "register_open_set_page";

    public static long RegisterOpenSetPageId
    {
        get => Interlocked.Read(ref _registerOpenSetPageId);
        set => Interlocked.Exchange(ref _registerOpenSetPageId, value);
    }

    #endregion

    #region 设置

    #region 基础设置
    

    public const string kSetThemeMode = "set_theme_mode";
    public const string kGetThemeMode = "get_theme_mode";
    public const string kGetPrivacyPop = "get_privacy_pop";

    public const string kGetPrivacyAgree = "get_privacy_agree";

    public const string kSetPrivacyStatus = "set_privacy_status";

    public const string kPopupMiservicePrivacy = "popup_miservice_privacy";

    public const string kGetMiservicePrivacyAgree = "get_miservice_privacy_agree";

    public const string kRegisterPrivacyAgree = "register_privacy_agree";

    public const string kOpenPrivacyWindow = "open_privacy_window";

    public const string kSetPrivacyEnabled = "set_privacy_enabled";

    public const string kCancelPrivacyWithdrawal = "cancel_privacy_withdrawal";

    public const string kPopupPrivacy = "popup_privacy";

    public const string kJudgeMiservicePop = "custom_privacy_pop";
    
    #region 检查更新

    public const string kCheckUpdateState = "check_update_state";

    public const string kRegisterAppUpdateStatusChange = "register_app_update_status_change";

    #endregion

    #endregion

    #region 系统信息

    public const string kGetPcBasicInfo = "get_pc_basic_info";

    public const string kGetHomeInfo = "get_home_info";

    public const string kRegisterIntent = "register_intent";

    public const string kGetScreenInfo = "get_screen_info";

    public const string kGetCpuBasicInfo = "get_cpu_basic_info";

    public const string kGetGpuBasicInfo = "get_gpu_basic_info";

    public const string kGetPhysicalMemoryInfo = "get_physical_memory_info";

    public const string kGetBatteryInfo = "get_battery_info";

    public const string kGetSoundDeviceInfo = "get_sound_device_info";

    public const string kGetNetworkAdapter = "get_network_adapter";

    public const string kGetBaseboardInfo = "get_baseboard_info";

    public const string kGetOperatingSystemInfo = "get_operating_system_info";

    public const string kGetDiskInfoSc = "get_disk_info_sc";

    public const string kSetComputerName = "set_computer_name";

    public const string kGetLanviRaType = "get_lanvira_type";

    public const string kGetActivateTime = "get_activate_time";

    #endregion

    #region 触控板

    public const string kGetScreenGesturesScreenshot = "get_screen_gestures_screenshot";

    public const string kSetScreenGesturesScreenshot = "set_screen_gestures_screenshot";

    public const string kGetTouchpadGesturesScreenshot = "get_touchpad_gestures_screenshot";

    public const string kSetTouchpadGesturesScreenshot = "set_touchpad_gestures_screenshot";

    public const string kGetTouchpadEdgeSliding = "get_touchpad_edge_sliding";

    public const string kSetTouchpadEdgeSliding = "set_touchpad_edge_sliding";

    public const string kGetHapticFeedback = "get_haptic_feedback";

    public const string kSetHapticFeedback = "set_haptic_feedback";

    public const string kGetTouchpadPressingSensitivity = "get_touchpad_pressing_sensitivity";

    public const string kSetTouchpadPressingSensitivity = "set_touchpad_pressing_sensitivity";

    public const string kGetTouchpadVibrationIntensity = "get_touchpad_vibration_intensity";

    public const string kSetTouchpadVibrationIntensity = "set_touchpad_vibration_intensity";

    public const string kGetScreenTouch = "get_screen_touch";
    
    public const string kSetScreenTouch = "set_screen_touch";
    
    public const string kRegisterScreenTouchBtn = "register_screen_touch_btn";

    public const string kGetTouchpadGesturesMode = "get_touchpad_gestures_mode";

    public const string kSetTouchpadGesturesMode = "set_touchpad_gestures_mode";
    
    public const string kGetTouchpadHighPressureMode = "get_touchpad_high_pressure_mode";

    public const string kSetTouchpadHighPressureMode = "set_touchpad_high_pressure_mode";

    #endregion

    #region 屏幕

    public const string kGetEyeProtection = "get_eye_protection";

    public const string kSetEyeProtection = "set_eye_protection";

    public const string kGetEyeProtectionType = "get_eye_protection_type";

    public const string kSetEyeProtectionType = "set_eye_protection_type";

    public const string kRegisterEyeProtectionChange = "register_eye_protection_change";

    public const string kGetScreenGamut = "get_screen_gamut";

    public const string kSetScreenGamut = "set_screen_gamut";

    public const string kRegisterHdrEnabledStatus = "register_hdr_enabled_status";

    public const string kGetScreenBrightness = "get_screen_brightness";

    public const string kSetScreenBrightness = "set_screen_brightness";

    public const string kGetScreenHdr = "get_screen_hdr";

    #endregion

    #region AI 亮度调节

    public const string kGetAiBrightness = "get_aibrightness_state";

    public const string kSetAiBrightness = "set_aibrightness";

    public const string kIsSupportAiBrightness = "is_support_ai_brightness";

    #endregion

    #region 居中视角

    public const string kGetCenterPortrait = "get_center_portrait";

    public const string kSetCenterPortrait = "set_center_portrait";

    public const string kRegisterCenterPortraitChange = "register_center_portrait_change";

    #endregion

    #region 性能模式

    public const string kGetWorkLoadMode = "get_workLoad_mode";

    public const string kSetWorkLoadMode = "set_workLoad_mode";
    
    public const string kGetWorkLoadModeDecepticonEnable = "get_workLoad_mode_decepticon_enable";

    public const string kGetTurboEngineEnable = "get_turbo_engine_enable";

    public const string kRegisterTurboEngineChanged = "register_turbo_engine_changed";

    public const string kSetTurboEngine = "set_turbo_engine";
    
    public const string kRegisterWorkLoadModeChange = "register_workLoad_mode_change";
    
    public const string kIsSupportLongBatteryLifeAndIntelligent= "is_support_longbatterylife_and_intelligent";

    //智能加速监听
    public const string kRegisterIntelligentAccelerationStatus = "register_intelligent_acceleration_status";
    //是否第一次进设置
    public const string kGetFirstSetPowerSave = "get_first_set_powersave";
    
    //获取是否已经关闭页面
    public const string kRegisterClosePowerSave = "register_close_powersave";


    #endregion

    #region 电池与充电

    /// <summary>
    /// 电池与充电 - 电池健康状态
    /// </summary>
    public const string kGetBatteryHealthStatus = "get_battery_health_status";

    /// <summary>
    /// 电池与充电 - 充电保护开关状态 - 获取
    /// </summary>
    public const string kGetChargingProtect = "get_charging_protect";

    /// <summary>
    /// 电池与充电 - 充电保护开关状态 - 设置
    /// </summary>
    public const string kSetChargingProtect = "set_charging_protect";

    /// <summary>
    /// 电池与充电 - 充电阈值 - 获取
    /// </summary>
    public const string kGetChargingThreshold = "get_charging_threshold";

    /// <summary>
    /// 电池与充电 - 充电阈值 - 设置
    /// </summary>
    public const string kSetChargingThreshold = "set_charging_threshold";

    /// <summary>
    /// 电池与充电 - 是否支持充电阈值
    /// </summary>
    public const string kIsSupportChargingThreshold = "is_support_hyper_charging";

    /// <summary>
    /// 电池与充电 - 获取电池电量
    /// </summary>
    public const string kGetBatteryPercent = "get_battery_percent";

    /// <summary>
    /// 电池与充电 - 获取电池剩余时间
    /// </summary>
    public const string kGetBatteryTime = "get_battery_time";

    /// <summary>
    /// 电池与充电 - 获取是否正在充电
    /// </summary>
    public const string kGetIfCharging = "get_charging_state";

    /// <summary>
    /// 电池与充电 - 获取是否充满电的预估时间
    /// </summary>
    public const string kGetChargingTime = "get_charging_remainTime";

    /// <summary>
    /// 电池与充电 - 注册全局电池状态变化 Notify
    /// </summary>
    public const string kRegisterBatteryNotify = "register_battery_notify";
    
    /// <summary>
    /// 电池与充电 - 电池设计容量与出厂满充容量
    /// </summary>
    public const string kGetBatteryOriginalInfo = "get_battery_original_info";

    #endregion

    #region AI智能调度

    /// <summary>
    /// 获取智能调度状态
    /// </summary>
    public const string kGetAiIntelligentDispatch = "get_ai_intelligent_dispatch";

    /// <summary>
    /// 设置智能调度状态
    /// </summary>
    public const string kSetAiIntelligentDispatch = "set_ai_intelligent_dispatch";

    /// <summary>
    /// 获取端侧能力支持状态
    /// </summary>
    public const string kGetLocalLargeModelAccelerate = "get_local_large_model_accelerate";

    /// <summary>
    /// 设置端侧能力支持状态
    /// </summary>
    public const string kSetLocalLargeModelAccelerate = "set_local_large_model_accelerate";

    /// <summary>
    /// 方法标识 - 获取互联任务节电模式开关状态
    /// </summary>
    public const string kGetInterconnectPowerSaving = "get_interconnect_power_saving";

    /// <summary>
    /// 方法标识 - 设置互联任务节电模式开关状态
    /// </summary>
    public const string kSetInterconnectPowerSaving = "set_interconnect_power_saving";

    
    #endregion
    
    #region 功率墙

    /// <summary>
    /// 点击互联提升按钮启动智能闪连蓝牙
    /// </summary>
    public const string kEnableSmartShareBluetooth = "enable_smart_share_blue_tooth";
    
    #endregion
    
    #region 性能模式弹框

    /// <summary>
    /// 是否第一次弹出弹框
    /// </summary>
    public const string kFirstPopUpPowerSave = "first_popup_powersave";

    /// <summary>
    /// 关闭第一次弹出弹框
    /// </summary>
    public const string kCloseFirstPopUpPowerSave = "close_first_popup_powersave";

    /// <summary>
    /// 开启//关闭 性能模式
    /// </summary>
    public const string kOpenPowerSave = "open_powersave";

    /// <summary>
    /// 互联任务节电模式弹框
    /// </summary>
    public const string kInterconnectPowerSaveModePopUp = "interconnect_power_save_mode_popup";

    /// <summary>
    /// 性能模式下，电池未认证弹框
    /// </summary>
    public const string kBatteryNoOriginalPopUp = "battery_no_original_popup";

    public const string kPopupPowerRemoveManager = "popup_PowerRemove_manager";
    
    #endregion

    #region 垃圾清理

    /// <summary>
    /// 方法标识 - 开始扫描垃圾
    /// </summary>
    public const string kScanRubbish = "scan_rubbish";

    /// <summary>
    /// 方法标识 - 停止扫描垃圾
    /// </summary>
    public const string kStopScanRubbish = "stop_scan_rubbish";

    /// <summary>
    /// 方法标识 - 获取垃圾明细
    /// </summary>
    public const string kGetRubbishDetail = "get_rubbish_detail";

    /// <summary>
    /// 方法标识 - 清理垃圾
    /// </summary>
    public const string kCleanRubbish = "clean_rubbish";

    /// <summary>
    /// 方法标识 - 停止清理垃圾
    /// </summary>
    public const string kStopCleanRubbish = "stop_clean_rubbish";

    #endregion

    #region 磁盘空间提醒

    /// <summary>
    /// 方法标识 - 获取磁盘空间提醒
    /// </summary>
    public const string kGetInsufficientDiskSpaceReminder = "get_insufficient_disk_space_reminder";

    /// <summary>
    /// 方法标识 - 设置磁盘空间提醒
    /// </summary>
    public const string kSetInsufficientDiskSpaceReminder = "set_insufficient_disk_space_reminder";

    public const string kStopInsufficientDiskSpaceReminder = "stop_insufficient_disk_space_reminder";

    /// <summary>
    /// 方法标识 - 磁盘空间提醒弹窗
    /// </summary>
    public const string kDiskSpacePercentageNotify = "disk_space_percentage_notify";

    /// <summary>
    /// 方法标识 - 磁盘空间低弹框-关闭弹窗
    /// </summary>
    public const string kCloseDiskSpacePercentageNotifyPopup = "close_disk_space_percentage_notify_popup";

    #endregion

    /// <summary>
    /// 方法标识 - 清理页面 - 设置清理页面的默认值
    /// </summary>
    public const string kSetCleanHomePageValue = "set_clean_home_page_value";

    #region 开机加速

    /// <summary>
    /// 方法标识 - 开机加速 - 扫描开机加速
    /// </summary>
    public const string kScanStartup = "scan_startup";

    /// <summary>
    /// 方法标识 - 开机加速 - 获取开机加速启动项
    /// </summary>
    public const string kGetStartupItems = "get_startup_items";

    /// <summary>
    /// 方法标识 - 开机加速 - 开启/关闭开机加速
    /// </summary>
    public const string kEnableStartup = "enable_startup";

    /// <summary>
    /// 方法标识 - 开机加速 - 一键加速
    /// </summary>
    public const string kOnekeyAccelerate = "onekey_accelerate";

    #endregion

    #region 优化 - 加速

    /// <summary>
    /// 方法标识 - 优化设置 - 设置加速的默认值
    /// </summary>
    public const string kSetAccHomePageValue = "set_acc_home_page_value";


    #endregion

    #region 优化 - 驱动

    /// <summary>
    /// 方法标识 - 扫描驱动
    /// </summary>
    public const string kScanDrivers = "scan_drivers";

    /// <summary>
    /// 方法标识 - 取消扫描驱动
    /// </summary>
    public const string kCancelScanDrivers = "cancel_scan_drivers";

    /// <summary>
    /// 方法标识 - 修复驱动
    /// </summary>
    public const string kRepairDriver = "repair_driver";

    /// <summary>
    /// 方法标识 - 取消修复驱动
    /// </summary>
    public const string kCancelRepairDriver = "cancel_repair_driver";

    /// <summary>
    /// 方法标识 - 获取驱动详情
    /// </summary>
    public const string kGetDriversDetail = "get_drivers_detail";

    /// <summary>
    /// 方法标识 - 获取机型厂商
    /// </summary>
    public const string kGetMachineManufacturer = "get_machine_manufacturer";

    /// <summary>
    /// 方法标识 - 获取电源连接状态
    /// </summary>
    public const string kGetAcPowerStatus = "get_ac_power_status";

    /// <summary>
    /// 方法标识 - 注册电源连接状态变化监听
    /// </summary>
    public const string kRegisterAcPowerStatus = "register_ac_power_status";

    /// <summary>
    /// 方法标识 - 注册电量监听
    /// </summary>
    public const string kRegisterBatteryPercentage = "register_battery_percentage";

    /// <summary>
    /// 方法标识 - 获取最近扫描完成时间
    /// </summary>
    public const string kGetLastScanTime = "get_last_scan_time";

    /// <summary>
    /// 方法标识 - 注册红点状态变化监听
    /// </summary>
    public const string kRegisterDriverRedDotStatus = "register_driver_red_dot_status";

    /// <summary>
    /// 方法标识 - 安装驱动
    /// </summary>
    public const string kInstallDriver = "install_driver";

    /// <summary>
    /// 方法标识 - 重启电脑
    /// </summary>
    public const string kRestartMachine = "restart_machine";
    
    /// <summary>
    /// 方法标识 - 注册阶段变化监听
    /// </summary>
    public const string kRegisterStageChange = "register_stage_change";

    /// <summary>
    /// 方法标识 - 设置驱动页已访问
    /// </summary>
    public const string kSetDriverVisited = "set_driver_visited";

    /// <summary>
    /// 方法标识 - 获取驱动展示版本
    /// </summary>
    public const string kGetDriverVersion = "get_driver_version";

    /// <summary>
    /// 方法标识 - 设置未处理驱动数量
    /// </summary>
    public const string kSetUnhandledDriverCount = "set_unhandled_driver_count";

    /// <summary>
    /// 方法标识 - 弹出驱动管理弹窗
    /// </summary>
    public const string kPopupDriverManager = "popup_driver_manager";
    
    
    /// <summary>
    /// 方法标识 - 注册监听器视图切换
    /// </summary>
    public const string kRegisterMonitorChange = "register_monitor_change";

    /// <summary>
    /// 方法标识 - 注册监听器是否等待扫描驱动完成
    /// </summary>
    public const string kRegisterIsScanDriver = "register_is_scan_driver";

    /// <summary>
    /// 方法标识 - 驱动设置 - 设置驱动的默认值
    /// </summary>
    public const string kSetDriverHomePageValue = "set_driver_home_page_value";

    #endregion

    #region 反馈

    public const string kGetFeedbackList = "get_feedback_type_list";
    public const string kGetFeedbackHistoryList = "get_feedback_history_list";
    public const string kSubmitFeedback = "add_feedback";
    public const string kUploadToFds = "upload_to_fds";
    public const string kGetFeedbackQrCode = "get_feedback_qrcode";
    public const string kFeedbackSuccessPopup = "feedback_success_popup";
    public const string kFeedbackFailedPopup = "feedback_fail_popup";

    #endregion

    #region 服务状态

    public const string kGetMiServiceStatus = "get_mi_service_status";

    public const string kRegisterMiServiceStatus = "register_mi_service_status_change";

    public const string kRepairMiService = "repair_mi_service";
    
    public const string kRequestGetDeviceInfo = "request_get_device_info";
    
    public const string kIsElteriaInstalled = "is_elteria_installed";
    
    public const string kIsSuperElteria = "is_super_elteria";

    #endregion

    #region 语音助手个性化校准

    public const string kVoiceprintRecordStart = "voiceprint_record_start";

    public const string kVoiceprintRecordCancel = "voiceprint_record_cancel";

    public const string kVoiceprintRecordLive = "voiceprint_record_live";

    public const string kVoiceprintRecordInfo = "voiceprint_record_info";

    #endregion

    #endregion
}
