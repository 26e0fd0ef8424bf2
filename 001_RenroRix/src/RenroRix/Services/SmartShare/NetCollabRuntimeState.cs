/*
 * NetCollab connection states; Unknown is -1, so the default 0 is AutoConnect, not Disconnected.
 */
namespace RenroRix.Services.SmartShare;

public enum NetCollabRuntimeState
{
    Unknown = -1,
    AutoConnect = 0,
    Disconnected = 1,
    Connecting = 2,
    ChannelConnected = 3,
    PasswordReceived = 4,
    Connected = 5,
    ConnectFailed = 6,
    Disconnecting = 7,
    DisconnectFailed = 8
}
