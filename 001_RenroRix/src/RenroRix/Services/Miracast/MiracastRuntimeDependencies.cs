/*
 * Bundles the Miracast runtime's collaborators, clock and operation timeout into one record,
 * alongside a per-device state snapshot record; Create supplies the production implementations.
 */
namespace RenroRix.Services.Miracast;

internal sealed record MiracastDeviceSnapshot(
    string DeviceId,
    SmartShare.MiracastProjectionMode Mode,
    bool IsConnected,
    bool IsOpened);

internal sealed record MiracastRuntimeDependencies(
    IMiracastHostGateway Host,
    IMiracastDeviceStore Devices,
    IMiracastDispatcher Dispatcher,
    IMiracastRuntimeText Text,
    TimeProvider TimeProvider,
    TimeSpan OperationTimeout);

internal static class MiracastRuntimeProductionDependencies
{
    /// <summary>
    /// Constructs fresh instances on every call, with the system clock and a 30-second operation
    /// timeout.
    /// </summary>
    internal static MiracastRuntimeDependencies Create()
    {
        return new MiracastRuntimeDependencies(
            new SmartShareMiracastHostGateway(),
            new DeviceServiceMiracastDeviceStore(),
            new WpfMiracastDispatcher(),
            new ResourceMiracastRuntimeText(),
            TimeProvider.System,
            TimeSpan.FromSeconds(30));
    }
}
