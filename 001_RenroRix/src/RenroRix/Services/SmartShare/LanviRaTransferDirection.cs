/*
 * LanviRa transfer direction, with send as 0 and receive as 1.
 */
namespace RenroRix.Services.SmartShare;

public enum LanviRaTransferDirection
{
    Send = 0,
    Receive = 1
}
