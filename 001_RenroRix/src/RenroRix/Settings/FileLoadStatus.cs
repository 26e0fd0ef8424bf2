/*
 * Outcome of a file load; the default 0 is Missing, not Ok.
 */
namespace RenroRix.Settings;

internal enum FileLoadStatus
{
    Missing = 0,
    Ok = 1,
    Corrupted = 2,
    ReadFailed = 3
}
