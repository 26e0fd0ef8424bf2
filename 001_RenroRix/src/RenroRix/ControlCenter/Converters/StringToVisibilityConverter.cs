/*
 * Maps a bound string to a Visibility value: any non-empty string shows the element, while null,
 * empty or non-string values collapse it so it takes no layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenroRix.ControlCenter.Converters;

/// <summary>
/// 通用字符串到 Visibility 转换器：非空字符串显示，为 null 或空字符串时隐藏
/// </summary>
[ValueConversion(typeof(string), typeof(Visibility))]
public class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Whitespace such as " " counts as non-empty, so the element stays Visible.
        return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
