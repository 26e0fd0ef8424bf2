using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RenroRix.WebView;

/// <summary>
/// Host answers name local icon files; the page gets mi://service_center/… addresses instead, which the
/// program serves (as PNG) from the files it remembered. Paths never reach the page.
/// </summary>
internal static class ServiceCenterIconRewriter
{
    /// <summary>Replaces every string property named in <paramref name="properties"/> whose value <paramref name="map"/> accepts.</summary>
    public static bool TryRewrite(string json, string[] properties, Func<string, string?> map, out string rewritten)
    {
        try
        {
            var root = JsonNode.Parse(json);
            Visit(root, properties, map);
            rewritten = root?.ToJsonString() ?? json;
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            rewritten = json;
            return false;
        }
    }

    public static string HashName(string path)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())))[..32].ToLowerInvariant() + ".png";
    }

    public static bool TryDecode(string uri, string prefix, out string iconName)
    {
        iconName = string.Empty;
        if (!uri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var name = Uri.UnescapeDataString(uri[prefix.Length..].Split('?', '#')[0]);
        if (name.Length == 0 || name.IndexOfAny(['/', '\\']) >= 0 || name.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        iconName = name;
        return true;
    }

    /// <summary>The icon of an executable (or the image file itself) as PNG.</summary>
    public static bool TryReadPng(string path, out MemoryStream stream)
    {
        stream = null!;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            if (string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
            {
                stream = new MemoryStream(File.ReadAllBytes(path));
                return true;
            }

            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon == null)
            {
                return false;
            }

            using var bitmap = icon.ToBitmap();
            stream = new MemoryStream();
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Position = 0;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException or System.Runtime.InteropServices.ExternalException)
        {
            AppLog.Warn("Service center icon unreadable: " + AppLog.MaskPath(path) + ", " + AppLog.MaskMessage(ex.Message));
            return false;
        }
    }

    private static void Visit(JsonNode? node, string[] properties, Func<string, string?> map)
    {
        switch (node)
        {
            case JsonArray array:
                foreach (var item in array)
                {
                    Visit(item, properties, map);
                }
                break;
            case JsonObject obj:
                foreach (var (name, value) in obj.ToList())
                {
                    if (properties.Contains(name) && value is JsonValue text && text.TryGetValue<string>(out var original))
                    {
                        obj[name] = map(original) ?? string.Empty;
                    }
                    else
                    {
                        Visit(value, properties, map);
                    }
                }
                break;
        }
    }
}

/// <summary>get_startup_items: each item's `path`/`icon` (a local program) becomes a system_accelerate icon address.</summary>
internal static class SystemAccelerateIconResponse
{
    private const string UriPrefix = "mi://service_center/system_accelerate/icons/";
    private const string FallbackIconName = "default.png";
    private static readonly string[] IconProperties = ["icon", "icon_path"];

    public static bool TrySanitize(string responseJson, out string sanitizedJson, out IReadOnlyDictionary<string, string> icons)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        icons = found;
        return ServiceCenterIconRewriter.TryRewrite(responseJson, IconProperties, path =>
        {
            if (!Path.IsPathFullyQualified(path))
            {
                return UriPrefix + FallbackIconName;
            }

            var name = ServiceCenterIconRewriter.HashName(path);
            found[name] = path;
            return UriPrefix + name;
        }, out sanitizedJson);
    }

    public static bool TryDecodeIconName(string uri, out string iconName) => ServiceCenterIconRewriter.TryDecode(uri, UriPrefix, out iconName);

    public static bool IsFallbackIconName(string iconName) => iconName == FallbackIconName;

    public static bool TryReadIcon(string processPath, out MemoryStream iconStream) => ServiceCenterIconRewriter.TryReadPng(processPath, out iconStream);

    public static bool TryReadFallbackIcon(out MemoryStream iconStream) =>
        ServiceCenterIconRewriter.TryReadPng(Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "system_accelerate", FallbackIconName), out iconStream);
}

/// <summary>get_app_list_for_function_key: each app's local `icon` becomes a function_key icon address.</summary>
internal static class FunctionKeyAppIconResponse
{
    private const string UriPrefix = "mi://service_center/function_key/icons/";
    private static readonly string[] IconProperties = ["icon", "icon_path"];

    public static bool TrySanitize(string responseJson, out string sanitizedJson, out IReadOnlyDictionary<string, string> iconPaths)
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        iconPaths = found;
        return ServiceCenterIconRewriter.TryRewrite(responseJson, IconProperties, path =>
        {
            if (!Path.IsPathFullyQualified(path))
            {
                return null;
            }

            var name = ServiceCenterIconRewriter.HashName(path);
            found[name] = path;
            return UriPrefix + name;
        }, out sanitizedJson);
    }

    public static bool TryDecodeIconName(string uri, out string iconName) => ServiceCenterIconRewriter.TryDecode(uri, UriPrefix, out iconName);

    public static bool TryReadIcon(string iconPath, out MemoryStream iconStream) => ServiceCenterIconRewriter.TryReadPng(iconPath, out iconStream);
}

/// <summary>get_rubbish_detail: each item's `icon` names a PNG in the program's rubbish icon folders.</summary>
internal static class RubbishCleanupIconResponse
{
    private const string UriPrefix = "mi://service_center/rubbish_cleanup/icons/";
    private static readonly string[] IconProperties = ["icon"];

    public static IReadOnlyList<string> GetAllowedIconDirectories(string baseDirectory) =>
    [
        Path.Combine(baseDirectory, "ControlCenter", "Assets", "rubbish_cleanup"),
        Path.Combine(baseDirectory, "Assets", "rubbish_cleanup")
    ];

    public static bool TrySanitize(string responseJson, out string sanitizedJson, out IReadOnlyCollection<string> names)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        names = found;
        return ServiceCenterIconRewriter.TryRewrite(responseJson, IconProperties, icon =>
        {
            var name = Path.GetFileName(icon);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            found.Add(name);
            return UriPrefix + Uri.EscapeDataString(name);
        }, out sanitizedJson);
    }

    public static bool TryDecodeIconName(string uri, string prefix, out string iconName) => ServiceCenterIconRewriter.TryDecode(uri, prefix, out iconName);

    public static MemoryStream? TryReadIcon(string iconName, IReadOnlyList<string> directories)
    {
        foreach (var directory in directories)
        {
            if (ServiceCenterIconRewriter.TryReadPng(Path.Combine(directory, iconName), out var stream))
            {
                return stream;
            }
        }

        return null;
    }
}
