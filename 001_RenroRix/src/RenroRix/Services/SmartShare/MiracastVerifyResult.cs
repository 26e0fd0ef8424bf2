/*
 * Verify code results; Unknown is -1, so the default 0 means Succeeded.
 */
namespace RenroRix.Services.SmartShare;

public enum MiracastVerifyResult
{
    Unknown = -1,
    Succeeded = 0,
    WrongCode = 1,
    TimedOut = 2,
    HostUnknown = 3
}
