/*
 * Desktop share runtime states; Unknown is -1, so the default 0 is Closed.
 */
namespace RenroRix.Services.SmartShare;

public enum DesktopShareRuntimeState
{
    Unknown = -1,
    Closed = 0,
    Opened = 1,
    Connecting = 2
}
