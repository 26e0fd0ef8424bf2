/*
 * Turns a boxed numeric progress value into an open, unfilled arc that a ring around a 53-pixel
 * device ball can stroke. Only double, float, int and long are read; any other value, including
 * null, counts as 0. The value is clamped to 0–100, and 0 yields an empty geometry. Conversion
 * back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RenroRix.LanviRa.Converters;

/// <summary>
/// 将进度值（0-100）转换为完整圆的 PathGeometry：从 0 点顺时针画 progress% 的弧。
/// 设计尺寸：设备悬浮球直径 53px，圆环居中。
/// </summary>
public sealed class LanviRaProgressArcConverter : IValueConverter
{
    /// <summary>圆心坐标（相对控件 0,0 的绝对坐标）。</summary>
    private const double CenterX = 26.5;
    private const double CenterY = 26.5;
    /// <summary>半径 = 25。</summary>
    private const double Radius = 25;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var progress = value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            _ => 0.0,
        };
        // Clamping keeps the sweep within one turn; for example, 150 becomes 100 and -5 becomes 0,
        // which returns Geometry.Empty below.
        progress = Math.Clamp(progress, 0, 100);

        if (progress <= 0)
        {
            return Geometry.Empty;
        }

        // 从 0 度开始顺时针，最大 360 度（progress=100）
        var sweep = Math.Min(progress / 100.0 * 360.0, 359.99); // 避免完全闭合的退化情况
        var startRad = 0.0; // 0° = 正右方
        // Worked case: progress 25 gives a sweep of 90°, so endRad is π/2 and the end point is
        // (26.5, 51.5). WPF's y axis points down, so that point sits straight below the centre, a
        // quarter turn clockwise from the right.
        var endRad = sweep * Math.PI / 180.0;

        var startX = CenterX + Radius * Math.Cos(startRad);
        var startY = CenterY + Radius * Math.Sin(startRad);
        var endX = CenterX + Radius * Math.Cos(endRad);
        var endY = CenterY + Radius * Math.Sin(endRad);

        var figure = new PathFigure
        {
            StartPoint = new Point(startX, startY),
            IsClosed = false,
            IsFilled = false
        };

        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(endX, endY),
            Size = new Size(Radius, Radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = sweep > 180,
        });

        return new PathGeometry(new[] { figure });
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
