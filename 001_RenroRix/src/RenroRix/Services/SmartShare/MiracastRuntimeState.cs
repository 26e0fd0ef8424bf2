/*
 * Miracast runtime states, from Unknown as 0 through connecting, verifying and connected up to
 * Canceled as 8.
 */
namespace RenroRix.Services.SmartShare;

public enum MiracastRuntimeState
{
    Unknown = 0,
    Connecting = 1,
    Verifying = 2,
    Connected = 3,
    Disconnecting = 4,
    Disconnected = 5,
    Failed = 6,
    Rejected = 7,
    Canceled = 8
}
