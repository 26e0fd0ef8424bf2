using RenroRix.Services.Miracast;
using RenroRix.Services.SmartShare;

namespace RenroRix.Tests;

// MiracastRuntimeService as the program builds it, but posting inline (no WPF dispatcher here) and with a device list
// that holds the sample state's TV and one TV the host does not know (the Control Center's DeviceService, elsewhere).
internal static class MiracastTestRuntime
{
    internal const string Tv = "tv-07aa4f93";
    internal const string GoneTv = "tv-00000000";

    internal static MiracastRuntimeService Create() => new(
        MiracastRuntimeProductionDependencies.Create() with { Devices = new TvStore(), Dispatcher = new InlineDispatcher() });

    private sealed class TvStore : IMiracastDeviceStore
    {
        public MiracastDeviceSnapshot? Find(string deviceId) =>
            deviceId is Tv or GoneTv ? new MiracastDeviceSnapshot(deviceId, MiracastProjectionMode.Unknown, false, false) : null;

        public void SetOpening(string deviceId, MiracastProjectionMode mode) { }

        public void SetConnected(string deviceId, MiracastProjectionMode mode, bool rememberMode = true) { }

        public void SetError(string deviceId, string statusText) { }

        public void SetDisconnected(string deviceId, bool error, string statusText) { }
    }

    private sealed class InlineDispatcher : IMiracastDispatcher
    {
        public void Post(Action action) => action();
    }
}
