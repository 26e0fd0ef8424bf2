/*
 * Keeps the previous state after a failed refresh only while something is renderable and at most
 * one consecutive failure has occurred.
 */
namespace RenroRix.ControlCenter.Services;

internal static class PerformanceModeRefreshPolicy
{
    internal const int MaxSilentRefreshFailures = 1;

    internal static bool ShouldKeepPreviousOnFailure(bool hasRenderableState, int consecutiveFailures)
    {
        return hasRenderableState && consecutiveFailures <= MaxSilentRefreshFailures;
    }
}
