/*
 * Miracast operations, with None as 0, then start, switch, stop and cancel.
 */
namespace RenroRix.Services.SmartShare;

public enum MiracastOperation
{
    None = 0,
    Start = 1,
    Switch = 2,
    Stop = 3,
    Cancel = 4
}
