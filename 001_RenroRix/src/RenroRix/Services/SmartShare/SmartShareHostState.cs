/*
 * Lifecycle of the SmartShare host, implicitly numbered from Stopped as 0 to Faulted as 4.
 */
namespace RenroRix.Services.SmartShare;

public enum SmartShareHostState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Faulted
}
