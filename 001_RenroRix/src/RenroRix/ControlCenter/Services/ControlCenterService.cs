/*
 * Holds immutable snapshots of a work area's four edges and a window's position, size and scale,
 * deriving the window's far edges and scaled height.
 */
namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Pad 共享边缘：工作区四边数值快照。
/// </summary>
internal readonly record struct PadShareEdgeWorkArea(
    long Left,
    long Top,
    long Right,
    long Bottom);

/// <summary>与工作区配套的窗口位置、尺寸与缩放快照。</summary>
internal readonly record struct PadShareEdgeWindowBounds(
    long Left,
    long Top,
    long Width,
    long Height,
    double Scale)
{
    internal long Right => Left + Width;

    internal long Bottom => Top + Height;

    /// <summary>
    /// Floating-point division, e.g. Height 1500 at Scale 1.5 gives 1000; Scale 0 yields infinity
    /// or NaN rather than throwing.
    /// </summary>
    internal double LogicalHeight => Height / Scale;
}
