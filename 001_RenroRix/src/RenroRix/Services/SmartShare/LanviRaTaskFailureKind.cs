/*
 * LanviRa task failure kinds: a plain failure as 0 or busy as 1.
 */
namespace RenroRix.Services.SmartShare;

internal enum LanviRaTaskFailureKind
{
    Failed = 0,
    Busy = 1
}
