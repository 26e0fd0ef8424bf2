/*
 * Builds a fixed set of sample devices and parses an on/off flag string. IsEnabled turns a text
 * value into a yes/no answer. CreateDevices builds thirteen DeviceModel instances through
 * CreateDevice, which sets the shared fields and derives connection state and status text from the
 * connected flag. It then adjusts per-device properties such as battery levels, charging, recency
 * and synergy sub-work states.
 */
using RenroRix.ControlCenter.Models;
using RenroRix.Resources;

namespace RenroRix.ControlCenter.Services;

internal static class DeviceMockDataProvider
{
    /// <summary>
    /// Both names are only exposed as constants; nothing in this class reads them.
    /// </summary>
    internal const string EnvironmentVariableName = "XPM2_USE_MOCK_DEVICES";
    internal const string RingSimulationEnvironmentVariableName = "XPM2_SIMULATE_RING_STATES";

    internal static bool IsEnabled(string? value)
    {
        // Null and any value other than these four words yield false, so "0", "false" or " true"
        // with a space are off, while "TRUE" and "On" pass because case is ignored.
        return value is not null &&
               (value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("on", StringComparison.OrdinalIgnoreCase));
    }

    internal static IReadOnlyList<DeviceModel> CreateDevices()
    {
        // Ids and local ids (101 to 113) are distinct across the whole set.
        var phone = CreateDevice(
            id: "mock-phone-001",
            localId: 101,
            name: "Bratelix 手机",
            type: DeviceType.Phone,
            source: "connection",
            connected: true,
            pinned: true,
            features: DeviceFeatureType.BatteryLevel |
                      DeviceFeatureType.RingDevice |
                      DeviceFeatureType.Hotspot |
                      DeviceFeatureType.Mirror,
            batteryPercent: 86);
        phone.ShowNfcIcon = true;
        // The refresh comes after the sub-work state is set, and the pad below keeps the same
        // order.
        phone.CurDeviceSynergyStage.SetSubWorkState(DeviceSynergyState.PhoneScreen, DeviceSubWorkState.Opened);
        phone.RefreshSynergyVisualProperties();

        var earphone = CreateDevice(
            id: "mock-earphone-001",
            localId: 102,
            name: "Bratelix Buds",
            type: DeviceType.Earphone,
            source: "earphone",
            connected: true,
            pinned: true,
            features: DeviceFeatureType.BatteryLevel,
            batteryPercent: 0);
        earphone.LeftBatteryPercent = 92;
        earphone.RightBatteryPercent = 88;
        earphone.BoxBatteryPercent = 68;
        earphone.IsAutoConnectEnabled = true;
        // The two earphones use different noise-cancel mode values, 1 here and 2 below.
        earphone.NoiseCancelMode = 1;

        var pad = CreateDevice(
            id: "mock-pad-001",
            localId: 103,
            name: "Bratelix Pad",
            type: DeviceType.Pad,
            source: "connection",
            connected: true,
            pinned: false,
            features: DeviceFeatureType.BatteryLevel |
                      DeviceFeatureType.RingDevice |
                      DeviceFeatureType.PadShare |
                      DeviceFeatureType.PadMirror,
            batteryPercent: 73);
        pad.CurDeviceSynergyStage.SetSubWorkState(DeviceSynergyState.PadShare, DeviceSubWorkState.Opened);
        pad.RefreshSynergyVisualProperties();

        // TVs and cars omit batteryPercent, so they get the default 0; TVs only offer Mirror and
        // cars no features.
        var tv = CreateDevice(
            id: "mock-tv-001",
            localId: 104,
            name: "示例电视",
            type: DeviceType.TV,
            source: "miracast",
            connected: false,
            pinned: false,
            features: DeviceFeatureType.Mirror);
        // This TV is flagged recent while also disconnected and unpinned.
        tv.IsRecently = true;

        var car = CreateDevice(
            id: "mock-car-001",
            localId: 105,
            name: "Bratelix SU7",
            type: DeviceType.Car,
            source: "connection",
            connected: false,
            pinned: false,
            features: DeviceFeatureType.None);
        car.IsAutoConnectCarEnabled = true;

        var chargingPhone = CreateDevice(
            id: "mock-phone-002",
            localId: 106,
            name: "Bratelix 15 Ultra",
            type: DeviceType.Phone,
            source: "connection",
            connected: true,
            pinned: true,
            features: DeviceFeatureType.BatteryLevel |
                      DeviceFeatureType.RingDevice |
                      DeviceFeatureType.Hotspot |
                      DeviceFeatureType.Mirror,
            batteryPercent: 64);
        // This is the only sample device with IsCharging set.
        chargingPhone.IsCharging = true;

        // No further properties are set here, so this phone keeps only the CreateDevice values:
        // disconnected, unpinned, 42 percent.
        var recentPhone = CreateDevice(
            id: "mock-phone-003",
            localId: 107,
            name: "ZALDENOR K80 Pro",
            type: DeviceType.Phone,
            source: "connection",
            connected: false,
            pinned: false,
            features: DeviceFeatureType.BatteryLevel |
                      DeviceFeatureType.RingDevice |
                      DeviceFeatureType.Hotspot |
                      DeviceFeatureType.Mirror,
            batteryPercent: 42);

        var secondEarphone = CreateDevice(
            id: "mock-earphone-002",
            localId: 108,
            name: "Bratelix Buds 5 Pro",
            type: DeviceType.Earphone,
            source: "earphone",
            connected: true,
            pinned: false,
            features: DeviceFeatureType.BatteryLevel,
            batteryPercent: 0);
        secondEarphone.LeftBatteryPercent = 78;
        secondEarphone.RightBatteryPercent = 81;
        secondEarphone.BoxBatteryPercent = 55;
        secondEarphone.IsAutoConnectEnabled = true;
        secondEarphone.NoiseCancelMode = 2;

        var recentPad = CreateDevice(
            id: "mock-pad-002",
            localId: 109,
            name: "Bratelix Pad 7 Pro",
            type: DeviceType.Pad,
            source: "connection",
            connected: true,
            pinned: true,
            features: DeviceFeatureType.BatteryLevel |
                      DeviceFeatureType.RingDevice |
                      DeviceFeatureType.PadShare |
                      DeviceFeatureType.PadMirror,
            batteryPercent: 58);

        // Unlike the other pads, this one lacks the PadMirror feature.
        var nearbyPad = CreateDevice(
            id: "mock-pad-003",
            localId: 110,
            name: "ZALDENOR Pad Pro",
            type: DeviceType.Pad,
            source: "connection",
            connected: false,
            pinned: false,
            features: DeviceFeatureType.BatteryLevel |
                      DeviceFeatureType.RingDevice |
                      DeviceFeatureType.PadShare,
            batteryPercent: 35);

        var recentTv = CreateDevice(
            id: "mock-tv-002",
            localId: 111,
            name: "示例电视 S Pro Mini LED",
            type: DeviceType.TV,
            source: "miracast",
            connected: true,
            pinned: false,
            features: DeviceFeatureType.Mirror);
        recentTv.IsRecently = true;

        var nearbyTv = CreateDevice(
            id: "mock-tv-003",
            localId: 112,
            name: "示例电视大师 86 英寸",
            type: DeviceType.TV,
            source: "miracast",
            connected: false,
            pinned: false,
            features: DeviceFeatureType.Mirror);

        var recentCar = CreateDevice(
            id: "mock-car-002",
            localId: 113,
            name: "Bratelix YU7",
            type: DeviceType.Car,
            source: "connection",
            connected: true,
            pinned: false,
            features: DeviceFeatureType.None);
        recentCar.IsAutoConnectCarEnabled = true;

        // Returns all thirteen devices in creation order, which mixes connected, disconnected,
        // pinned and unpinned entries.
        return
        [
            phone,
            earphone,
            pad,
            tv,
            car,
            chargingPhone,
            recentPhone,
            secondEarphone,
            recentPad,
            nearbyPad,
            recentTv,
            nearbyTv,
            recentCar
        ];
    }

    private static DeviceModel CreateDevice(
        string id,
        int localId,
        string name,
        DeviceType type,
        string source,
        bool connected,
        bool pinned,
        DeviceFeatureType features,
        int batteryPercent = 0)
    {
        // The connected flag sets three fields together: true gives Connected and the localized
        // connected text, and false gives Disconnected with an empty status. The icon is chosen
        // from the device type.
        return new DeviceModel
        {
            Id = id,
            LocalId = localId,
            Name = name,
            DeviceType = type,
            Source = source,
            Icon = DeviceModel.LoadIconForType(type),
            IsConnected = connected,
            ConnectState = connected ? DeviceConnectState.Connected : DeviceConnectState.Disconnected,
            StatusText = connected ? Strings.DeviceCenter_Connected : string.Empty,
            IsPinned = pinned,
            Features = features,
            BatteryPercent = batteryPercent
        };
    }
}
