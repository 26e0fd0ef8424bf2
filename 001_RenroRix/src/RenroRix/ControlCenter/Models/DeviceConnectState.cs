/*
 * Connection states, where None and ConnectError are aliases for Disconnected and Error.
 */
namespace RenroRix.ControlCenter.Models;

public enum DeviceConnectState
{
    Disconnected,
    RequestConnect,
    Connected,
    Error,
    None = Disconnected,
    ConnectError = Error
}
