namespace RenroRix.Svrc.Business;

/// <summary>
/// Business methods served by the legacy SvrC module: the driver page's calls (whose progress comes back as
/// callbacks) and the slow system-information queries.
/// </summary>
public static class SvrcLegacyMethodRegistry
{
    private static readonly HashSet<string> PcInfoMethods = new(StringComparer.Ordinal)
    {
        "get_pc_basic_info",
        "get_screen_info",
        "get_cpu_basic_info",
        "get_gpu_basic_info",
        "get_physical_memory_info",
        "get_battery_info",
        "get_sound_device_info",
        "get_network_adapter",
        "get_baseboard_info",
        "get_operating_system_info",
        "get_disk_info_sc",
    };

    // Requests whose results arrive as driver events, and the driver-event subscriptions.
    private static readonly HashSet<string> CallbackMethods = new(StringComparer.Ordinal)
    {
        "scan_drivers",
        "repair_driver",
        "install_driver",
        "register_ac_power_status",
        "register_battery_percentage",
        "register_driver_red_dot_status",
        "register_stage_change",
        "register_monitor_change",
        "register_is_scan_driver",
    };

    private static readonly HashSet<string> DriverMethods = new(CallbackMethods, StringComparer.Ordinal)
    {
        "cancel_scan_drivers",
        "cancel_repair_driver",
        "get_drivers_detail",
        "get_machine_manufacturer",
        "get_ac_power_status",
        "get_last_scan_time",
        "restart_machine",
        "set_driver_visited",
        "get_driver_version",
        "set_unhandled_driver_count",
    };

    public static bool IsPcInfoMethod(string? method) => method is not null && PcInfoMethods.Contains(method);

    public static bool IsSvrcMethod(string? method) => IsPcInfoMethod(method) || (method is not null && DriverMethods.Contains(method));

    public static bool IsCallbackSubscription(string? method) => method is not null && CallbackMethods.Contains(method);
}
