/*
 * Turns logical sizes into a physical pixel rectangle for an edge window inside a work area. Width
 * and top padding are multiplied by the scale, and a non-finite or non-positive scale falls back
 * to 1. The height fills the work area minus the padding above and below. The x position is
 * anchored to the trigger, then clamped so the window stays inside the work area.
 */
#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;

namespace RenroRix.ControlCenter.Services;

internal static class PadShareEdgeWindowBoundsCalculator
{
    /// <summary>
    /// Physical width of the initial edge window whose left edge is triggerPositionX. Calculate
    /// always uses this constant, not GetInitialPhysicalWidth.
    /// </summary>
    internal const long InitialPhysicalWidth = 1;

    internal static PadShareEdgeWindowBounds Calculate(
        PadShareEdgeWorkArea workArea,
        long triggerPositionX,
        bool fromLeft,
        double logicalWidth,
        double topPadding,
        double scale)
    {
        double safeScale = double.IsFinite(scale) && scale > 0 ? scale : 1;
        long workAreaWidth = Math.Max(1, workArea.Right - workArea.Left);
        long workAreaHeight = Math.Max(1, workArea.Bottom - workArea.Top);
        // At least 1 pixel, at most the work-area width. For example, 320 logical at scale 1.5
        // gives 480, capped to 400 in a 400-pixel-wide area.
        long physicalWidth = Math.Max(
            1,
            (long)Math.Round(Math.Max(0, logicalWidth) * safeScale));
        physicalWidth = Math.Min(physicalWidth, workAreaWidth);
        long physicalPadding = Math.Max(
            0,
            (long)Math.Round(Math.Max(0, topPadding) * safeScale));
        // Padding is taken from both ends but only offsets the top. Height 1000 with 20 padding at
        // scale 1.5 gives 30 padding, height 940 and y = Top + 30. Excess padding leaves a height
        // of 1.
        long physicalHeight = Math.Max(1, workAreaHeight - physicalPadding * 2);
        physicalHeight = Math.Min(physicalHeight, workAreaHeight);
        long y = workArea.Top + Math.Min(
            physicalPadding,
            Math.Max(0, workAreaHeight - physicalHeight));

        // From the left, the window starts at the trigger. Otherwise its right edge lines up with
        // the initial window's: trigger 1919 and width 480 give 1919 + 1 − 480 = 1440.
        long rightAnchoredX = fromLeft
            ? triggerPositionX
            : triggerPositionX + InitialPhysicalWidth - physicalWidth;
        long screenRightX = workArea.Right - physicalWidth;
        long x = ClampToRange(rightAnchoredX, workArea.Left, screenRightX);

        return new PadShareEdgeWindowBounds(x, y, physicalWidth, physicalHeight, safeScale);
    }

    /// <summary>
    /// Scale 1.5 gives an initial width of 2 pixels and a logical width of 2 / 1.5 ≈ 1.33.
    /// </summary>
    internal static double ToLogicalInitialWidth(
        double scale)
    {
        double safeScale = double.IsFinite(scale) && scale > 0 ? scale : 1;
        return GetInitialPhysicalWidth(safeScale) / safeScale;
    }

    internal static long GetInitialPhysicalWidth(double scale)
    {
        double safeScale = double.IsFinite(scale) && scale > 0 ? scale : 1;
        // Rounded scale, never below 1; scale 0.5 rounds to 0 and is raised to 1.
        return Math.Max(InitialPhysicalWidth, (long)Math.Round(safeScale));
    }

    /// <summary>
    /// An inverted range returns minimum, so the window is pinned to the work area's left edge.
    /// </summary>
    private static long ClampToRange(long value, long minimum, long maximum)
    {
        if (maximum < minimum)
        {
            return minimum;
        }

        return Math.Min(Math.Max(value, minimum), maximum);
    }
}
