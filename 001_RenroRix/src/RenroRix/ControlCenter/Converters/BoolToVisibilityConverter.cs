/*
 * A WPF converter that shows an element only when the bound value is the boolean true; null or any
 * other value gives Collapsed, so the hidden element takes no layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenroRix.ControlCenter.Converters;

/// <summary>
/// bool → Visibility 转换器(true=Visible, false=Collapsed)
/// </summary>
[ValueConversion(typeof(bool), typeof(Visibility))]
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Both Hidden and Collapsed convert back to false.
        return value is Visibility.Visible;
    }
}
