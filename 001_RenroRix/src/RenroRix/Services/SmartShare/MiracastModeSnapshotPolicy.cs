
/*
 * Decides which projection-mode snapshot survives when an incoming report meets the stored one,
 * preferring any known mode over Unknown.
 */
namespace RenroRix.Services.SmartShare;

internal readonly record struct MiracastModeSnapshot(
    bool HasSnapshot,
    MiracastProjectionMode Mode);

internal static class MiracastModeSnapshotPolicy
{
    /// <summary>
    /// Priority is incoming known mode, then existing known mode, then an incoming Unknown
    /// snapshot, otherwise existing unchanged. For example, existing Clone plus an incoming Unknown
    /// snapshot gives Clone.
    /// </summary>
    public static MiracastModeSnapshot Merge(
        bool existingHasSnapshot,
        MiracastProjectionMode existingMode,
        bool incomingHasSnapshot,
        MiracastProjectionMode incomingMode)
    {
        if (incomingHasSnapshot && incomingMode != MiracastProjectionMode.Unknown)
        {
            return new MiracastModeSnapshot(true, incomingMode);
        }

        if (existingHasSnapshot && existingMode != MiracastProjectionMode.Unknown)
        {
            return new MiracastModeSnapshot(true, existingMode);
        }

        if (incomingHasSnapshot)
        {
            return new MiracastModeSnapshot(true, incomingMode);
        }

        return new MiracastModeSnapshot(existingHasSnapshot, existingMode);
    }
}
