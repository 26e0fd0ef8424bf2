/*
 * Supplies a fixed list of six fake LanviRa devices, plus a check on a setting value that decides
 * whether they are turned on. CreateDevices builds every entry through CreateDevice, which sets
 * the same fixed flags on each device, so all of them appear discovered, force-shown and able to
 * use LanviRa2nd and WLAN.
 */
using System;
using System.Collections.Generic;

namespace RenroRix.Services.SmartShare;

internal static class LanviRaMockDataProvider
{
    internal const string EnvironmentVariableName = "XPM2_USE_LANVIRA_MOCK_DEVICES";

    internal static bool IsEnabled(string? value)
    {
        // Accepts only 1, true, yes or on, ignoring case; null, "0", "true " with a trailing space
        // or anything else means off.
        return value is not null
               && (value.Equals("1", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("on", StringComparison.OrdinalIgnoreCase));
    }

    internal static IReadOnlyList<LanviRaDevice> CreateDevices()
    {
        // Three same-account, pinned devices of type 1, 2 and 0 come first, followed by three
        // unpinned devices of the same types from other accounts, which have weaker RSSI values.
        return new[]
        {
            CreateDevice(1001, "mock-my-phone-001", "测试用户的手机", "Bratelix 15 Ultra", 1, sameAccount: true, pinned: true, rssi: -42),
            CreateDevice(1002, "mock-my-pad-001", "测试用户的平板", "Bratelix Pad 7 Pro", 2, sameAccount: true, pinned: true, rssi: -48),
            CreateDevice(1003, "mock-my-pc-001", "测试用户", "Bratelix Book Pro 16", 0, sameAccount: true, pinned: true, rssi: -51),
            CreateDevice(2001, "mock-other-phone-001", "小米手机", "Bratelix 14 Ultra", 1, sameAccount: false, pinned: false, rssi: -61),
            CreateDevice(2002, "mock-other-pad-001", "会议室平板", "Bratelix Pad 6S Pro", 2, sameAccount: false, pinned: false, rssi: -66),
            CreateDevice(2003, "mock-other-pc-001", "研发部笔记本", "Bratelix Book Air 14", 0, sameAccount: false, pinned: false, rssi: -70),
        };
    }

    private static LanviRaDevice CreateDevice(
        uint id,
        string deviceId,
        string name,
        string modelName,
        int deviceType,
        bool sameAccount = false,
        bool pinned = false,
        bool offline = false,
        int rssi = -55)
    {
        // Address offsets the ID by 2^32, so ID 1001 becomes 4294968297. FoundByLyraService copies
        // sameAccount, which makes IsSameAccountDevice true for exactly the same-account mocks.
        // Discovered is the inverse of offline.
        return new LanviRaDevice
        {
            Name = name,
            Id = id,
            Address = 0x1_0000_0000 + id,
            Rssi = rssi,
            DeviceType = deviceType,
            Discovered = !offline,
            ForceShow = true,
            Offline = offline,
            DeviceId = deviceId,
            IdHash = deviceId,
            ModelName = modelName,
            Source = "lanvira-mock",
            Pinned = pinned,
            SameAccount = sameAccount,
            FoundByLyraService = sameAccount,
            CanUseLanviRa2nd = true,
            CanUseWlan = true,
        };
    }
}
