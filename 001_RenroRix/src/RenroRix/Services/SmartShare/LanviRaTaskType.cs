/*
 * LanviRa task type; None is 2, so the default 0 means Send.
 */
namespace RenroRix.Services.SmartShare;

public enum LanviRaTaskType
{
    Send = 0,
    Receive = 1,
    None = 2
}
