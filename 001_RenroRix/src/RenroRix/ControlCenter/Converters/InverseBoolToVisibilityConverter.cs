/*
 * A WPF converter that collapses an element when the bound value is true and shows it for false,
 * null or any other value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenroRix.ControlCenter.Converters;

/// <summary>
/// bool → Visibility 反向转换器(true=Collapsed, false=Visible)
/// </summary>
[ValueConversion(typeof(bool), typeof(Visibility))]
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only Collapsed maps back to true; Visible and Hidden both give false.
        return value is Visibility.Collapsed;
    }
}
