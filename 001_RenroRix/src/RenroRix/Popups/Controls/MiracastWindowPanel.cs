/*
 * Lays child thumbnails out in a fixed three-column grid: each child is measured and arranged at
 * 173 by 147.5, columns sit at fixed x offsets, and rows stack with no vertical gap, so the panel
 * is always 546.1665 wide and as tall as its rows.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenroRix.Popups.Controls;

/// <summary>
/// Miracast 窗口缩略图布局面板。
/// </summary>
public sealed class MiracastWindowPanel : Panel
{
    private const double PanelWidth = 546.1665;
    private const double ItemWidth = 173.0;
    private const double ItemHeight = 147.5;
    private static readonly double[] ColumnOffsets =
    {
        6.0,
        189.3335,
        373.1665
    };

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(ItemWidth, ItemHeight));
        }

        // Ceiling division. With 7 children, (7 + 2) / 3 = 3 rows, giving a height of 442.5. With
        // no children there are 0 rows and the height is 0.
        int rowCount = (InternalChildren.Count + ColumnOffsets.Length - 1) / ColumnOffsets.Length;
        return new Size(PanelWidth, rowCount * ItemHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        for (int index = 0; index < InternalChildren.Count; index++)
        {
            // Index 4 lands in column 1, row 1, at x 189.3335 and y 147.5.
            int column = index % ColumnOffsets.Length;
            int row = index / ColumnOffsets.Length;
            InternalChildren[index].Arrange(new Rect(
                ColumnOffsets[column],
                row * ItemHeight,
                ItemWidth,
                ItemHeight));
        }

        int rowCount = (InternalChildren.Count + ColumnOffsets.Length - 1) / ColumnOffsets.Length;
        return new Size(PanelWidth, System.Math.Max(0, rowCount * ItemHeight));
    }
}
