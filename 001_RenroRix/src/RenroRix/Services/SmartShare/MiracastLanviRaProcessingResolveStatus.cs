/*
 * Status returned by the gateway's LanviRa resolve call; the default 0 means Failed.
 */
namespace RenroRix.Services.SmartShare;

public enum MiracastLanviRaProcessingResolveStatus
{
    Failed = 0,
    Accepted = 1,
    RequestNotFoundOrExpired = 2
}
