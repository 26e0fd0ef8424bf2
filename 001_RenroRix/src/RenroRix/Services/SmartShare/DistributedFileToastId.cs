/*
 * Identifies the two distributed-file toasts, auto-sort as 0 and P2P disconnect as 1.
 */
namespace RenroRix.Services.SmartShare;

public enum DistributedFileToastId
{
    AutoSort = 0,
    DisconnectP2P = 1
}
