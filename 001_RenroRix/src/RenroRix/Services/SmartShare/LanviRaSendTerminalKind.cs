/*
 * Ways a LanviRa send can end: failed, rejected or cancelled, numbered 0 to 2.
 */
namespace RenroRix.Services.SmartShare;

internal enum LanviRaSendTerminalKind
{
    Failed = 0,
    Rejected = 1,
    Cancelled = 2
}
