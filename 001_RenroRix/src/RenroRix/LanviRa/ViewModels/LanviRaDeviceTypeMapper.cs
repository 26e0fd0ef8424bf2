/*
 * Maps an integer device type to an icon key and a localized display name. Both switches name
 * codes 0 to 5, and any other value falls back to the phone entries.
 */
using RenroRix.Resources;

namespace RenroRix.LanviRa.ViewModels;

// 设备类型需要同时映射到图片资源和可访问性名称，避免页面分支各自定义一套编号。
internal static class LanviRaDeviceTypeMapper
{
    // 图片资源只区分大类，未知类型按手机处理。
    internal static string GetIconKey(int deviceType)
    {
        // Two codes share each icon key, so the icon alone cannot tell them apart; for example, 2
        // and 4 both give "Pad", although their display names differ.
        return deviceType switch
        {
            0 or 5 => "PC",
            2 or 4 => "Pad",
            1 or 3 => "Phone",
            _ => "Phone"
        };
    }

    // 设备类型名称来自语言资源。
    internal static string GetDisplayName(int deviceType)
    {
        return deviceType switch
        {
            0 => Strings.LanviRa_DeviceTypeNotebook,
            1 => Strings.LanviRa_DeviceTypePhone,
            2 => Strings.LanviRa_DeviceTypePad,
            3 => Strings.LanviRa_IPhone,
            4 => Strings.LanviRa_IPad,
            5 => Strings.LanviRa_Mac,
            _ => Strings.LanviRa_DeviceTypePhone
        };
    }
}
