/*
 * LanviRa transfer session states; the default 0 is WaitingForDecision, and no Unknown member
 * exists.
 */
namespace RenroRix.Services.SmartShare;

public enum LanviRaTransferSessionState
{
    WaitingForDecision = 0,
    Preparing = 1,
    Connecting = 2,
    Transferring = 3,
    Succeeded = 4,
    Failed = 5,
    Cancelled = 6,
    Rejected = 7
}
