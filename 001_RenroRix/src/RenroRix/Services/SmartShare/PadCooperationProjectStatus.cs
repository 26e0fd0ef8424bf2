/*
 * Pad cooperation projection status: clone as 0, extend as 1, one monitor as 2.
 */
namespace RenroRix.Services.SmartShare;

public enum PadCooperationProjectStatus
{
    Clone = 0,
    Extend = 1,
    OneMonitor = 2
}
