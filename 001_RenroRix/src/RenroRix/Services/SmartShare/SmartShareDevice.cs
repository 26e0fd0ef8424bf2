/*
 * An immutable device record holding identity fields, capability flags and optional state
 * snapshots. ToDeviceModel turns it into a DeviceModel. It maps the integer device type and
 * connect status codes onto enums and copies the rest across. Only HasConnectionStateSnapshot
 * changes the conversion; the other snapshot flags are simply passed through.
 */
using RenroRix.ControlCenter.Models;
using RenroRix.Resources;

namespace RenroRix.Services.SmartShare
{
    public sealed record SmartShareDevice
    {
        /// <summary>
        /// The strings default to empty rather than null. A record built without them still gives a
        /// non-null Id, Name and Source in ToDeviceModel.
        /// </summary>
        public string IdHash { get; init; } = "";
        public string Name { get; init; } = "";
        public string ModelName { get; init; } = "";
        public string ModelCode { get; init; } = "";
        public int DeviceType { get; init; }
        public string Source { get; init; } = "";
        public bool Pinned { get; init; }
        public bool SameAccount { get; init; }
        public bool FoundByLyra { get; init; }
        public DeviceFeatureType Features { get; init; }
        public bool HasExplicitFeatures { get; init; }
        public int LocalId { get; init; }
        public bool HasConnectionStateSnapshot { get; init; }
        public int ConnectStatus { get; init; }
        public bool ConnectedDevice { get; init; }
        public bool HasBatteryStateSnapshot { get; init; }
        public int BatteryPercent { get; init; }
        public bool IsCharging { get; init; }
        public bool HasEarphoneStateSnapshot { get; init; }
        public int LeftBatteryPercent { get; init; }
        public int RightBatteryPercent { get; init; }
        public int BoxBatteryPercent { get; init; }
        public int NoiseCancelMode { get; init; }
        public bool HasMiracastModeSnapshot { get; init; }
        /// <summary>
        /// Defaults to Unknown when not set. It is copied even when HasMiracastModeSnapshot is
        /// false.
        /// </summary>
        public MiracastProjectionMode LastMiracastMode { get; init; } = MiracastProjectionMode.Unknown;

        public bool HasFeature(DeviceFeatureType feature)
        {
            // True only when every bit of feature is set in Features. A combined flag needs all of
            // its bits, and zero always returns true.
            return (Features & feature) == feature;
        }

        public DeviceModel ToDeviceModel()
        {
            var deviceType = MapDeviceType(DeviceType);
            // Without a connection snapshot this is false whatever the other fields say. With one,
            // ConnectedDevice true or a status of 2 or 3 counts as connected. For example, status
            // 0 with ConnectedDevice true gives true.
            var isConnected = HasConnectionStateSnapshot && (ConnectedDevice || ConnectStatus is 2 or 3);
            // Status 1 maps to RequestConnect, and 2 or 3 map to Connected. Any other status falls
            // back to isConnected. So status 0 with ConnectedDevice true still yields Connected,
            // while a missing snapshot always yields Disconnected.
            var connectState = HasConnectionStateSnapshot
                ? ConnectStatus switch
                {
                    1 => DeviceConnectState.RequestConnect,
                    2 => DeviceConnectState.Connected,
                    3 => DeviceConnectState.Connected,
                    _ => isConnected ? DeviceConnectState.Connected : DeviceConnectState.Disconnected,
                }
                : DeviceConnectState.Disconnected;
            // Only the RequestConnect state gets the connecting text; all other states leave
            // StatusText empty.
            var statusText = HasConnectionStateSnapshot && connectState == DeviceConnectState.RequestConnect
                ? Strings.DeviceCenter_Connecting
                : string.Empty;
            return new DeviceModel
            {
                Id = IdHash,
                Name = Name,
                DeviceType = deviceType,
                Source = Source,
                Icon = DeviceModel.LoadIconForType(deviceType),
                ConnectState = connectState,
                StatusText = statusText,
                IsConnected = isConnected,
                Features = Features,
                IsPinned = Pinned,
                LocalId = LocalId,
                HasBatteryStateSnapshot = HasBatteryStateSnapshot,
                BatteryPercent = BatteryPercent,
                IsCharging = IsCharging,
                HasEarphoneStateSnapshot = HasEarphoneStateSnapshot,
                LeftBatteryPercent = LeftBatteryPercent,
                RightBatteryPercent = RightBatteryPercent,
                BoxBatteryPercent = BoxBatteryPercent,
                NoiseCancelMode = NoiseCancelMode,
                HasMiracastModeSnapshot = HasMiracastModeSnapshot,
                LastMiracastMode = LastMiracastMode,
            };
        }

        private static DeviceType MapDeviceType(int deviceType)
        {
            // Codes 1 to 6 map to named types. Any other value, such as 0, 7 or a negative number,
            // falls back to Phone.
            return deviceType switch
            {
                1 => RenroRix.ControlCenter.Models.DeviceType.Phone,
                2 => RenroRix.ControlCenter.Models.DeviceType.Pad,
                3 => RenroRix.ControlCenter.Models.DeviceType.Car,
                4 => RenroRix.ControlCenter.Models.DeviceType.TV,
                5 => RenroRix.ControlCenter.Models.DeviceType.Earphone,
                6 => RenroRix.ControlCenter.Models.DeviceType.Camera,
                _ => RenroRix.ControlCenter.Models.DeviceType.Phone,
            };
        }
    }
}
