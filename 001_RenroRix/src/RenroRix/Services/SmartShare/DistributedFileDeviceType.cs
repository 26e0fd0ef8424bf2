/*
 * Distributed-file device kinds; Unknown is 0, so it is the default.
 */
namespace RenroRix.Services.SmartShare;

public enum DistributedFileDeviceType
{
    Unknown = 0,
    Phone = 1,
    Pad = 2
}
