/*
 * Permits showing only after bounds are applied and while the animation is not cancelled.
 */
namespace RenroRix.ControlCenter.Services;

internal static class PadShareEdgeWindowShowPolicy
{
    internal static bool CanShow(bool boundsApplied, bool animationCancelled)
    {
        return boundsApplied && !animationCancelled;
    }
}
