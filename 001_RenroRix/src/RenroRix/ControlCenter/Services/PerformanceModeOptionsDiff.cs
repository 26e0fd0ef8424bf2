/*
 * Reports whether existing options already hold exactly the given modes in the same order; a
 * different count or any reordering is a mismatch, while two empty lists match.
 */
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

internal static class PerformanceModeOptionsDiff
{
    internal static bool MatchesVisibleModes(
        IReadOnlyList<PerformanceModeOption> existingOptions,
        IReadOnlyList<PerformanceModeValue> modes)
    {
        if (existingOptions.Count != modes.Count)
        {
            return false;
        }

        for (var i = 0; i < modes.Count; i++)
        {
            if (existingOptions[i].Value != modes[i])
            {
                return false;
            }
        }

        return true;
    }
}
