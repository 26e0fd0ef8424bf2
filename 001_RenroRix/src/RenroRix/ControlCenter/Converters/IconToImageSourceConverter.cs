/*
 * Turns an icon path string into an ImageSource, both as a one-way XAML converter and through the
 * static LoadImageSource. Pack URIs load directly as bitmaps. Otherwise, a path that exists is
 * used as given, and anything else is resolved by SvgIconConverter.GetIconPath under the default
 * theme folder. Files ending in .svg go to SvgIconConverter, and all others load as frozen
 * bitmaps. Any failure yields null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenroRix.ControlCenter.Converters;

/// <summary>
/// 将图标路径字符串转换为 ImageSource(SVG 或位图)
/// </summary>
[ValueConversion(typeof(string), typeof(ImageSource))]
public class IconToImageSourceConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrEmpty(path))
            return null;

        return LoadImageSource(path);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// 静态方法,供非 XAML 场景直接调用
    /// </summary>
    public static ImageSource? LoadImageSource(string iconPath)
    {
        if (string.IsNullOrWhiteSpace(iconPath))
            return null;

        // Pack URIs are not file paths, so they skip the File.Exists checks and load as a bitmap
        // whatever their extension.
        if (iconPath.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                return new BitmapImage(new Uri(iconPath, UriKind.Absolute));
            }
            catch
            {
                return null;
            }
        }

        // Example: "wifi.svg" with no such file at that path becomes btnicon/Dark/wifi.svg under
        // the app base directory if that file exists, otherwise btnicon/wifi.svg.
        var resolvedPath = File.Exists(iconPath)
            ? iconPath
            : SvgIconConverter.GetIconPath(iconPath);

        if (!File.Exists(resolvedPath))
            return null;

        try
        {
            return Path.GetExtension(resolvedPath).Equals(".svg", StringComparison.OrdinalIgnoreCase)
                ? SvgIconConverter.LoadFromPath(resolvedPath)
                : LoadBitmapFromPath(resolvedPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 加载位图图片
    /// </summary>
    private static BitmapImage LoadBitmapFromPath(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad; // 立即加载，避免文件锁定
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        // Frozen so the image is immutable and can be shared across threads.
        bitmap.Freeze();
        return bitmap;
    }
}
