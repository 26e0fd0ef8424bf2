/*
 * Draws a rounded glass-style card: it fills its Background inside a rounded rectangle and strokes
 * the border as four separate gradient segments. The full BorderColor meets at the top-left and
 * bottom-right corners, and a faded copy (alpha 48) meets at the top-right and bottom-left.
 * Content is shown through a single ContentPresenter that the control creates, forwards Content to
 * and binds Padding to as Margin. During measure and arrange, that presenter is inset by
 * StrokeThickness on every side.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace RenroRix.ControlCenter.Controls;

/// <summary>
/// 磨砂玻璃卡片：
/// - 背景色由自身 Background 绘制（父级调用方设置 Background）
/// - 边框按上/右/下/左四段分别绘制，每段使用 BorderColor 与其淡化色之间的渐变画笔，形成反射光
/// - CornerRadius 属性调节圆角，StrokeThickness 属性调节笔宽
/// </summary>
public class GlassCardBorder : ContentControl
{
    /// <summary>
    /// Clamped in OnRender to half the shorter side; 16 on a 200×20 card draws with radius 10.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(GlassCardBorder),
            new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Only the RGB is reused for the faded color; the faded alpha is always 48, whatever alpha
    /// this has.
    /// </summary>
    public static readonly DependencyProperty BorderColorProperty =
        DependencyProperty.Register(nameof(BorderColor), typeof(Color), typeof(GlassCardBorder),
            new FrameworkPropertyMetadata(Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF),
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Also the layout inset on each side; zero or less still draws the background but no border.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(GlassCardBorder),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// When false, the stroke is centred on the outer edge, so half of it lies outside the
    /// control's bounds; when true, the border is shifted inward by half a stroke.
    /// </summary>
    public static readonly DependencyProperty DrawStrokeInsideProperty =
        DependencyProperty.Register(nameof(DrawStrokeInside), typeof(bool), typeof(GlassCardBorder),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public Color BorderColor
    {
        get => (Color)GetValue(BorderColorProperty);
        set => SetValue(BorderColorProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public bool DrawStrokeInside
    {
        get => (bool)GetValue(DrawStrokeInsideProperty);
        set => SetValue(DrawStrokeInsideProperty, value);
    }

    /// <summary>
    /// Added as both visual and logical child in the constructor and reported as the only visual
    /// child.
    /// </summary>
    private readonly ContentPresenter _presenter = new();

    public GlassCardBorder()
    {
        AddVisualChild(_presenter);
        AddLogicalChild(_presenter);

        // Padding 绑定到 ContentPresenter 的 Margin，使内容距离内缘有间距
        _presenter.SetBinding(FrameworkElement.MarginProperty,
            new Binding(nameof(Padding)) { Source = this });
    }

    /// <summary>
    /// Only the presenter is exposed as a visual child, so any template visuals are not part of the
    /// tree.
    /// </summary>
    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _presenter;

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // 背景色变化时重绘
        if (e.Property == BackgroundProperty)
        {
            InvalidateVisual();
        }
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        // Nothing else passes Content to the presenter, so it is forwarded here.
        _presenter.Content = newContent;
    }

    // 为边框笔宽预留内缩（Padding 由 ContentPresenter 的 Margin 保留在边框内侧）
    private Thickness GetInset() => new(
        StrokeThickness,
        StrokeThickness,
        StrokeThickness,
        StrokeThickness);

    /// <summary>
    /// With width 200 and stroke 1, the presenter is offered 198; a desired width of 150 reports
    /// 152. Padding is already inside the presenter's desired size through its Margin.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        var inset = GetInset();
        var innerAvailable = new Size(
            Math.Max(0, constraint.Width - inset.Left - inset.Right),
            Math.Max(0, constraint.Height - inset.Top - inset.Bottom));
        _presenter.Measure(innerAvailable);

        return new Size(
            _presenter.DesiredSize.Width + inset.Left + inset.Right,
            _presenter.DesiredSize.Height + inset.Top + inset.Bottom);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        var inset = GetInset();
        var childRect = new Rect(
            inset.Left,
            inset.Top,
            Math.Max(0, arrangeBounds.Width - inset.Left - inset.Right),
            Math.Max(0, arrangeBounds.Height - inset.Top - inset.Bottom));
        // For stroke 1, the child starts at (1,1) and is 2 smaller in each dimension.
        _presenter.Arrange(childRect);
        return arrangeBounds;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var radius = Math.Min(CornerRadius, Math.Min(width, height) / 2.0);
        var strokeWidth = StrokeThickness;

        var topLeftLight = BorderColor;
        var bottomRightLight = Color.FromArgb(48, topLeftLight.R, topLeftLight.G, topLeftLight.B);

        // 背景填充：使用自身 Background（调用方负责设置）
        var backgroundBrush = Background;
        if (backgroundBrush is not null)
        {
            // The background always covers the full bounds with the outer radius, even when
            // DrawStrokeInside is true.
            var bgGeom = BuildRoundedRect(width, height, radius);
            dc.DrawGeometry(backgroundBrush, null, bgGeom);
        }

        if (strokeWidth <= 0) return;

        // 若 DrawStrokeInside=true，则向内缩进半个笔宽，使边框完全落在控件内，圆角半径相应减小；否则不缩进。
        var offset = DrawStrokeInside ? strokeWidth / 2.0 : 0.0;

        // 最终绘制区域大小（若绘制内缘，每侧留出半个笔宽空间）
        var innerW = Math.Max(0, width - offset * 2);
        var innerH = Math.Max(0, height - offset * 2);
        // Stroke 2 with radius 16 drawn inside gives offset 1, a W-2 by H-2 area, radius 15 and a
        // shift of (1,1).
        var innerRadius = Math.Max(0, radius - offset);

        if (innerW <= 0 || innerH <= 0) return;

        // 若需绘制内缘则将坐标系平移 (offset,offset)
        if (offset > 0)
        {
            dc.PushTransform(new TranslateTransform(offset, offset));
        }

        // ---------- 上边缘（左圆角 → 右圆角） ----------
        var topGeom = BuildTopSegment(innerW, innerH, innerRadius);
        // The top goes from full color at the left to faded at the right, and the bottom from full
        // at the right to faded at the left. Each side runs faded at the top or bottom corner it
        // shares with a faded end, so colors match where segments meet.
        DrawSegment(dc, topGeom, MakePen(strokeWidth, topLeftLight, bottomRightLight,
            new Point(0, 0), new Point(1, 0)));

        // ---------- 右边缘（上 → 下） ----------
        var rightGeom = BuildLine(new Point(innerW, innerRadius), new Point(innerW, innerH - innerRadius));
        DrawSegment(dc, rightGeom, MakePen(strokeWidth, bottomRightLight, topLeftLight,
            new Point(0, 0), new Point(0, 1)));

        // ---------- 下边缘（右圆角 → 左圆角） ----------
        var bottomGeom = BuildBottomSegment(innerW, innerH, innerRadius);
        DrawSegment(dc, bottomGeom, MakePen(strokeWidth, topLeftLight, bottomRightLight,
            new Point(1, 0), new Point(0, 0)));

        // ---------- 左边缘（下 → 上） ----------
        var leftGeom = BuildLine(new Point(0, innerH - innerRadius), new Point(0, innerRadius));
        DrawSegment(dc, leftGeom, MakePen(strokeWidth, bottomRightLight, topLeftLight,
            new Point(0, 1), new Point(0, 0)));

        if (offset > 0)
        {
            // Pops the translation pushed above, keeping push and pop paired.
            dc.Pop();
        }
    }

    private static void DrawSegment(DrawingContext dc, Geometry geom, Pen pen)
    {
        dc.DrawGeometry(null, pen, geom);
    }

    private static Pen MakePen(double thickness, Color from, Color to, Point start, Point end)
    {
        // A new frozen brush and pen are built on every render for each segment.
        var brush = new LinearGradientBrush(from, to, start, end);
        brush.Freeze();
        var pen = new Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }

    private static StreamGeometry BuildRoundedRect(double w, double h, double r)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            // Clockwise outline starting after the top-left corner; segments are not stroked
            // because this path is only filled.
            ctx.BeginFigure(new Point(r, 0), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(w - r, 0), false, false);
            ctx.ArcTo(new Point(w, r), new Size(r, r), 0, false, SweepDirection.Clockwise, false, false);
            ctx.LineTo(new Point(w, h - r), false, false);
            ctx.ArcTo(new Point(w - r, h), new Size(r, r), 0, false, SweepDirection.Clockwise, false, false);
            ctx.LineTo(new Point(r, h), false, false);
            ctx.ArcTo(new Point(0, h - r), new Size(r, r), 0, false, SweepDirection.Clockwise, false, false);
            ctx.LineTo(new Point(0, r), false, false);
            ctx.ArcTo(new Point(r, 0), new Size(r, r), 0, false, SweepDirection.Clockwise, false, false);
        }
        geom.Freeze();
        return geom;
    }

    private static StreamGeometry BuildTopSegment(double w, double h, double r)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            // Open stroked path from the left side's top end, around the top-left arc, along the
            // top and down the top-right arc.
            ctx.BeginFigure(new Point(0, r), isFilled: false, isClosed: false);
            ctx.ArcTo(new Point(r, 0), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(w - r, 0), true, false);
            ctx.ArcTo(new Point(w, r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        geom.Freeze();
        return geom;
    }

    private static StreamGeometry BuildBottomSegment(double w, double h, double r)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            // Mirrors the top segment, going clockwise from the right side's bottom end to the
            // left side's bottom end, so the four pieces join into one outline.
            ctx.BeginFigure(new Point(w, h - r), isFilled: false, isClosed: false);
            ctx.ArcTo(new Point(w - r, h), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(r, h), true, false);
            ctx.ArcTo(new Point(0, h - r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        geom.Freeze();
        return geom;
    }

    private static StreamGeometry BuildLine(Point start, Point end)
    {
        // Used for the straight vertical sides between the ends of the corner arcs.
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(start, false, false);
            ctx.LineTo(end, true, false);
        }
        geom.Freeze();
        return geom;
    }
}
