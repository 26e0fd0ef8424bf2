/*
 * A WPF converter that lets several radio buttons share one integer index: each button passes its
 * own index as a string ConverterParameter and is checked only when the bound value equals it, and
 * checking a button writes its index back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RenroRix.ControlCenter.Converters;

/// <summary>
/// int → bool 转换器
/// 用于将索引值转换为布尔值,以匹配 ConverterParameter
/// </summary>
[ValueConversion(typeof(int), typeof(bool))]
public class IndexToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int intValue)
        {
            // 解析传入的 parameter ("0" 或 "1")
            if (parameter is string paramStr && int.TryParse(paramStr, out var targetIndex))
            {
                // 只有当当前索引等于目标索引时，返回 true
                return intValue == targetIndex;
            }
        }
        // Also returned when the parameter is missing or not an integer, e.g. value 1 with
        // parameter "x" gives false.
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // 当 RadioButton 被选中时，我们返回目标索引 (Parameter)
        if (value is bool isChecked && isChecked)
        {
            if (parameter is string paramStr && int.TryParse(paramStr, out var targetIndex))
            {
                // e.g. checking the button whose parameter is "1" writes 1 to the source, while an
                // unparsable parameter falls through to DoNothing.
                return targetIndex;
            }
        }

        // TwoWay 绑定时，不处理回写，防止未选中时重置为0
        return Binding.DoNothing;
    }
}
