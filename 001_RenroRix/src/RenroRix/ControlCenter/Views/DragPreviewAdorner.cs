/*
 * Draws a semi-transparent snapshot of a dragged element on the adorner layer. The constructor
 * captures the source once into a padded bitmap. UpdatePosition stores the pointer and requests a
 * redraw, and OnRender places the bitmap so the original grab point stays under the pointer. The
 * adorner ignores hit testing, so elements beneath it still receive input.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenroRix.ControlCenter.Views;

internal sealed class DragPreviewAdorner : Adorner
{
    private const double HorizontalPreviewPadding = 20.0;
    private const double VerticalPreviewPadding = 12.0;

    private readonly ImageSource _snapshot;
    private readonly Size _size;
    private readonly Point _grabOffset;
    private Point _position;

    public DragPreviewAdorner(UIElement adornedElement, FrameworkElement source, Point grabOffset)
        : base(adornedElement)
    {
        IsHitTestVisible = false;
        _snapshot = Capture(source, out _size, out Point visualOrigin);
        // Moves the grab point into snapshot coordinates; with a grab point of (30,10) and an
        // origin of (-5,0), the offset becomes (30+5+20, 10-0+12) = (55,22).
        _grabOffset = new Point(
            grabOffset.X - visualOrigin.X + HorizontalPreviewPadding,
            grabOffset.Y - visualOrigin.Y + VerticalPreviewPadding);
    }

    public void UpdatePosition(Point position)
    {
        _position = position;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Pointer minus offset gives the snapshot's top-left corner.
        Point topLeft = new(_position.X - _grabOffset.X, _position.Y - _grabOffset.Y);
        drawingContext.PushOpacity(0.92);
        drawingContext.DrawImage(_snapshot, new Rect(topLeft, _size));
        drawingContext.Pop();
    }

    private static ImageSource Capture(FrameworkElement source, out Size previewSize, out Point visualOrigin)
    {
        // Descendant bounds can extend past RenderSize, for example with a negative origin, so
        // they are merged with the render box. If nothing is drawn they are empty, and the render
        // box is used alone.
        Rect bounds = VisualTreeHelper.GetDescendantBounds(source);
        Rect renderBounds = new(new Point(), source.RenderSize);
        if (bounds.IsEmpty)
        {
            bounds = renderBounds;
        }
        else
        {
            bounds.Union(renderBounds);
        }

        visualOrigin = bounds.TopLeft;
        previewSize = new Size(
            Math.Max(1.0, bounds.Width + HorizontalPreviewPadding * 2.0),
            Math.Max(1.0, bounds.Height + VerticalPreviewPadding * 2.0));
        DpiScale dpi = VisualTreeHelper.GetDpi(source);
        // Converts the size to physical pixels; a preview 100 units wide at scale 1.5 becomes 150
        // pixels, and never less than 1.
        int width = Math.Max(1, (int)Math.Ceiling(previewSize.Width * dpi.DpiScaleX));
        int height = Math.Max(1, (int)Math.Ceiling(previewSize.Height * dpi.DpiScaleY));
        RenderTargetBitmap bitmap = new(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);

        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            // The absolute Viewbox takes exactly the bounds region, and the target rectangle has
            // the same size, so Fill does not distort it.
            VisualBrush brush = new(source)
            {
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                Stretch = Stretch.Fill,
                Viewbox = bounds,
                ViewboxUnits = BrushMappingMode.Absolute
            };
            context.DrawRectangle(
                brush,
                null,
                new Rect(HorizontalPreviewPadding, VerticalPreviewPadding, bounds.Width, bounds.Height));
        }

        bitmap.Render(visual);
        // A frozen bitmap is immutable and can be drawn on every render without being copied.
        bitmap.Freeze();
        return bitmap;
    }
}
