/*
 * Responses to a distributed-file toast, including a timeout; None is 0, the default.
 */
namespace RenroRix.Services.SmartShare;

public enum DistributedFileToastResponse
{
    None = 0,
    GotIt = 1,
    Close = 2,
    Timeout = 3,
    Yes = 4,
    No = 5
}
