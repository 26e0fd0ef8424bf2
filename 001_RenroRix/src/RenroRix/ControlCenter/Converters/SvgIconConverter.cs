/*
 * Parses SVG files or in-memory SVG text into frozen DrawingImages with SharpVectors, caching each
 * result in one process-wide dictionary. Both loaders run the same pipeline. FixAutoDimensions
 * first rewrites width/height="auto", then the reader produces a Drawing and FixBounds pads it to
 * the viewBox. The image is frozen and stored under its key. Cached entries stay until ClearCache,
 * so a changed file is not re-read. The path helpers build locations under the app base
 * directory's ControlCenter/Assets folder; the two lanvira helpers accept only bare file names
 * that resolve inside their own folder.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace RenroRix.ControlCenter.Converters;

/// <summary>
/// SVG 图标转换器 - 将 SVG 文件加载为 DrawingImage
/// </summary>
public static class SvgIconConverter
{
    /// <summary>
    /// TextAsGeometry turns SVG text into geometry, so the resulting Drawing contains only shapes.
    /// </summary>
    private static readonly WpfDrawingSettings Settings = new()
    {
        IncludeRuntime = false,
        TextAsGeometry = true
    };

    /// <summary>
    /// Shared by both loaders: file paths and caller-supplied content keys live in the same key
    /// space. Keys compare case-insensitively, so "A.svg" and "a.svg" share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DrawingImage> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matches width="auto" or height="auto"; group 1 holds the attribute name.
    /// </summary>
    private static readonly Regex AutoDimensionRegex = new(
        "(width|height)\\s*=\\s*\"auto\"",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures the first viewBox value in the text, which is used for both the auto-size rewrite
    /// and the bounds padding.
    /// </summary>
    private static readonly Regex ViewBoxRegex = new(
        "viewBox\\s*=\\s*\"([^\"]+)\"",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// 清空 SVG 解析缓存
    /// </summary>
    public static void ClearCache() => Cache.Clear();

    /// <summary>
    /// 从 SVG 文件路径加载 DrawingImage
    /// </summary>
    public static DrawingImage? LoadFromPath(string svgPath)
    {
        // Existence is checked before the cache, so a deleted file returns null even when an image
        // for it is cached.
        if (!File.Exists(svgPath))
        {
            AppLog.Warn($"[SvgIconConverter] File not found: {AppLog.MaskPath(svgPath)}");
            return null;
        }

        if (Cache.TryGetValue(svgPath, out var cachedImage))
            return cachedImage;

        try
        {
            var fileContent = File.ReadAllText(svgPath);
            fileContent = FixAutoDimensions(fileContent);

            // The patched text is re-encoded as UTF-8 into a stream, because the reader must parse
            // the rewritten content rather than the file on disk.
            using var reader = new FileSvgReader(Settings, false);
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(fileContent));
            var drawing = reader.Read(stream);
            // A null drawing is not cached, so the next call tries to parse again.
            if (drawing == null)
                return null;

            drawing = FixBounds(drawing, fileContent);

            var image = new DrawingImage(drawing);
            // Frozen before caching, so the one shared instance can be used from any thread and by
            // any number of bindings.
            image.Freeze();
            Cache.TryAdd(svgPath, image);
            // If another thread stored this key first, TryAdd fails and the stored instance is
            // returned, so concurrent callers all end up with the same object.
            return Cache.TryGetValue(svgPath, out var cachedInstance) ? cachedInstance : image;
        }
        catch (Exception ex)
        {
            AppLog.Error($"[SvgIconConverter] Failed: {AppLog.MaskPath(svgPath)} — {AppLog.MaskMessage(ex.Message)}", ex);
            return null;
        }
    }

    /// <summary>
    /// 从内存中的 SVG 文本内容加载 DrawingImage。
    /// cacheKey 用于避免重复解析同一份内容。
    /// </summary>
    public static DrawingImage? LoadFromContent(string cacheKey, string svgContent)
    {
        if (string.IsNullOrWhiteSpace(cacheKey) || string.IsNullOrWhiteSpace(svgContent))
            return null;

        // The first content parsed under a key wins; later calls with the same key return it even
        // if svgContent differs.
        if (Cache.TryGetValue(cacheKey, out var cachedImage))
            return cachedImage;

        try
        {
            svgContent = FixAutoDimensions(svgContent);

            using var reader = new FileSvgReader(Settings, false);
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(svgContent));
            var drawing = reader.Read(stream);
            if (drawing == null)
                return null;

            drawing = FixBounds(drawing, svgContent);

            var image = new DrawingImage(drawing);
            image.Freeze();
            Cache.TryAdd(cacheKey, image);
            return Cache.TryGetValue(cacheKey, out var cachedInstance) ? cachedInstance : image;
        }
        catch (Exception ex)
        {
            AppLog.Error($"[SvgIconConverter] Failed to parse SVG content: {AppLog.MaskMessage(cacheKey)} — {AppLog.MaskMessage(ex.Message)}", ex);
            return null;
        }
    }

    /// <summary>
    /// 修正 SVG 渲染后 Bounds 不正确的问题。
    /// 若渲染结果的尺寸与 viewBox 不一致，则加入一个覆盖 viewBox 区域的透明矩形，
    /// 使 Bounds 包含 viewBox 指定的区域。
    /// </summary>
    private static Drawing FixBounds(Drawing drawing, string svgContent)
    {
        var match = ViewBoxRegex.Match(svgContent);
        if (!match.Success)
            return drawing;

        // Accepts spaces or commas as separators: "0,0,24,24" and "0 0 24 24" both give four
        // parts. Fewer than four parts, or a part that does not parse, leaves the drawing
        // unchanged.
        var parts = match.Groups[1].Value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var vbX) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var vbY) ||
            !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var vbW) ||
            !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var vbH))
            return drawing;

        var actualBounds = drawing.Bounds;
        // Within half a unit counts as a match. For viewBox 24x24, rendered bounds of 23.7x24 are
        // kept, while 16x16 gets padded.
        if (Math.Abs(actualBounds.Width - vbW) < 0.5 && Math.Abs(actualBounds.Height - vbH) < 0.5)
            return drawing;

        // The transparent rectangle is added before the icon, so it sits beneath it. The group's
        // bounds are the union of the two, so they cover at least the viewBox. For example,
        // viewBox "0 0 24 24" with content at 4,4,16,16 yields bounds 0,0,24,24, and the icon
        // keeps its margins when stretched.
        var group = new DrawingGroup();
        var clipGeometry = new GeometryDrawing(
            Brushes.Transparent,
            null,
            new RectangleGeometry(new Rect(vbX, vbY, vbW, vbH)));
        group.Children.Add(clipGeometry);
        group.Children.Add(drawing);
        group.Freeze();
        return group;
    }

    private static string FixAutoDimensions(string svgContent)
    {
        // Content without an auto width or height is returned untouched.
        if (!AutoDimensionRegex.IsMatch(svgContent))
            return svgContent;

        var viewBoxMatch = ViewBoxRegex.Match(svgContent);
        if (viewBoxMatch.Success)
        {
            var parts = viewBoxMatch.Groups[1].Value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 4 &&
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var vbWidth) &&
                double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var vbHeight))
            {
                // Each auto value is replaced with the matching viewBox size. For example, viewBox
                // "0 0 32 16" turns width="auto" into width="32" and height="auto" into
                // height="16".
                svgContent = AutoDimensionRegex.Replace(svgContent, match =>
                    match.Groups[1].Value.ToLowerInvariant() == "width"
                        ? $"width=\"{vbWidth}\""
                        : $"height=\"{vbHeight}\"");
                return svgContent;
            }
        }

        // Without a usable viewBox, the auto attributes are removed entirely.
        return AutoDimensionRegex.Replace(svgContent, string.Empty);
    }

    /// <summary>
    /// 获取设备控制中心图标路径
    /// </summary>
    public static string GetIconPath(string iconFileName, string theme = "Dark")
    {
        // The theme subfolder is tried first, with a fallback to the shared btnicon folder. The
        // returned path is not checked for existence; callers do that.
        var assetsPath = Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "btnicon");
        var themePath = Path.Combine(assetsPath, theme, iconFileName);

        if (File.Exists(themePath))
            return themePath;

        return Path.Combine(assetsPath, iconFileName);
    }

    /// <summary>
    /// 获取互联互通图标路径
    /// </summary>
    public static string GetLanviraIconPath(string iconFileName)
    {
        if (string.IsNullOrWhiteSpace(iconFileName))
            return null;

        // Rejecting separators restricts input to a bare file name in the lanvira folder.
        if (iconFileName.Contains('/') || iconFileName.Contains('\\'))
        {
            AppLog.Warn($"[SvgIconConverter] Rejected icon path with separator: {AppLog.MaskMessage(iconFileName)}");
            return null;
        }

        var baseDir = Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "lanvira");
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, iconFileName));
        // A name such as ".." resolves to the parent Assets folder, which does not start with
        // baseDir, so it returns null.
        if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Warn($"[SvgIconConverter] Path traversal detected: {AppLog.MaskPath(fullPath)}");
            return null;
        }

        // The file is not checked for existence here.
        return fullPath;
    }

    /// <summary>
    /// 获取互联互通设备类型图标路径
    /// </summary>
    public static string GetLanviraDeviceIconPath(string iconFileName)
    {
        if (string.IsNullOrWhiteSpace(iconFileName))
            return null;

        // Same rules as GetLanviraIconPath, applied to the deviceicons subfolder.
        if (iconFileName.Contains('/') || iconFileName.Contains('\\'))
        {
            AppLog.Warn($"[SvgIconConverter] Rejected device icon path with separator: {AppLog.MaskMessage(iconFileName)}");
            return null;
        }

        var baseDir = Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "lanvira", "deviceicons");
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, iconFileName));
        if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Warn($"[SvgIconConverter] Device icon path traversal detected: {AppLog.MaskPath(fullPath)}");
            return null;
        }

        return fullPath;
    }
}
