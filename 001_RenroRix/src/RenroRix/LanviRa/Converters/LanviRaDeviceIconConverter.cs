/*
 * Picks a device icon for a binding from a device type string and an optional "My" converter
 * parameter, then loads that SVG from its resolved path. The four type cases cover "Phone", "Pad",
 * "PC" and anything else. If no full path is found, it returns null. Only the forward direction is
 * supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SharpVectors.Converters;
using RenroRix.ControlCenter.Converters;

namespace RenroRix.LanviRa.Converters;

public sealed class LanviRaDeviceIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A parameter that is not a string becomes null through `as`, so it counts as not "My".
        // Any casing of "My" matches.
        var isMyDevice = string.Equals(parameter as string, "My", StringComparison.OrdinalIgnoreCase);
        var imagePath = value switch
        {
            "Phone" => isMyDevice ? "my_midropphone.svg" : "lanviraPhone.svg",
            "Pad" => isMyDevice ? "my_midroppad.svg" : "lanviraPad.svg",
            "PC" => isMyDevice ? "my_midroppc.svg" : "lanviraPc.svg",
            _ => isMyDevice ? "my_midropphone.svg" : "lanviraPhone.svg"
        };
        var fullPath = SvgIconConverter.GetLanviraDeviceIconPath(imagePath);
        return fullPath is not null ? SvgIconConverter.LoadFromPath(fullPath) : null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
