/*
 * A WPF converter that negates a bool in both directions, so a property can be bound to the
 * opposite of a flag.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RenroRix.ControlCenter.Converters;

/// <summary>
/// bool → bool 反向转换器
/// </summary>
[ValueConversion(typeof(bool), typeof(bool))]
public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or non-bool values pass through unchanged instead of being negated.
        return value is bool flag ? !flag : value;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is bool flag ? !flag : value;
    }
}
