/*
 * A WPF value converter that gives a shared blue brush for true and a transparent brush otherwise,
 * so a border is drawn only while selected; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RenroRix.ControlCenter.Converters;

/// <summary>
/// bool → SolidColorBrush 转换器
/// 用于边框的选中状态显示
/// </summary>
[ValueConversion(typeof(bool), typeof(SolidColorBrush))]
public class BoolToBorderBrushConverter : IValueConverter
{
    /// <summary>
    /// Parsed once from the hex string and shared by every instance and binding, since the field is
    /// static.
    /// </summary>
    private static readonly SolidColorBrush SelectedBrush =
        new((Color)ColorConverter.ConvertFromString("#3482FF"));

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or non-bool values also fall through to the transparent brush.
        if (value is bool isBrightness && isBrightness)
        {
            // true : 选中状态 #3482FF
            return SelectedBrush;
        }

        // false : 未选中状态，透明
        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
