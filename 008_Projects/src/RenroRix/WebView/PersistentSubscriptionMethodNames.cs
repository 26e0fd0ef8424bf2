/*
 * String names for persistent subscription methods, grouped into device status notifications,
 * clean scan, detail and cleanup calls, and second-level install downloads. Renaming an identifier
 * changes nothing outside this assembly, but editing a string changes the name that every user of
 * the constant sends or matches. Most values are lowercase snake_case, but
 * register_workLoad_mode_change keeps a capital L and must stay exactly as written.
 */
namespace RenroRix.WebView;

internal static class PersistentSubscriptionMethodNames
{
    // Device status
    internal const string RegisterWorkLoadModeChange = "register_workLoad_mode_change";
    internal const string RegisterTurboEngineChanged = "register_turbo_engine_changed";
    internal const string RegisterAcPowerStatus = "register_ac_power_status";
    internal const string RegisterBatteryPercentage = "register_battery_percentage";
    internal const string RegisterBatteryNotify = "register_battery_notify";
    internal const string RegisterDriverRedDotStatus = "register_driver_red_dot_status";
    internal const string RegisterStageChange = "register_stage_change";
    internal const string RegisterMonitorChange = "register_monitor_change";
    internal const string RegisterHdrEnabledStatus = "register_hdr_enabled_status";
    /// <summary>
    /// The value is a single string that is split over two lines only for length.
    /// </summary>
    internal const string RegisterAiNoiseCancelingModeChange =
        "register_ai_noise_canceling_mode_change";
    internal const string RegisterSpkNoiseCancelingModeChange =
        "register_spk_noise_canceling_mode_change";
    internal const string RegisterCenterPortraitChange = "register_center_portrait_change";
    internal const string RegisterLoginChanged = "register_login_changed";
    internal const string RegisterNetworkChange = "register_network_change";

    /// <summary>
    /// The values here end in _status_change, while the identifiers end in Status.
    /// </summary>
    internal const string RegisterMiDeviceServiceStatus =
        "register_mi_device_service_status_change";
    internal const string RegisterMiServiceStatus =
        "register_mi_service_status_change";

    internal const string RegisterSmartShareServiceError =
        "register_smart_share_service_error";
    internal const string RegisterIntelligentTemperatureStatusChange =
        "register_intelligent_temperature_status_change";

    // Clean scan/detail/cleanup
    internal const string ScanRubbish = "scan_rubbish";
    internal const string GetRubbishDetail = "get_rubbish_detail";
    internal const string CleanRubbish = "clean_rubbish";

    // Second-level install and replacement
    internal const string DownloadAppStore = "download_app_store";
    internal const string DownloadReplacementAssistant =
        "download_replacement_assistant";
}
