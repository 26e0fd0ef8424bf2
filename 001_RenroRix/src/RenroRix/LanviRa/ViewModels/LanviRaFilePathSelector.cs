/*
 * Reduces a list of paths to the entries that are not blank, that exist, and that are unique
 * without regard to case. An optional existence check can replace the file-system lookup.
 */
namespace RenroRix.LanviRa.ViewModels;

// 文件入口统一完成存在性和重复项过滤。
internal static class LanviRaFilePathSelector
{
    // 路径判断必须覆盖文件与文件夹，同时用 OrdinalIgnoreCase 匹配 Windows 路径语义。
    public static string[] FilterExisting(
        IEnumerable<string> filePaths,
        Func<string, bool>? pathExists = null)
    {
        ArgumentNullException.ThrowIfNull(filePaths);
        pathExists ??= path => File.Exists(path) || Directory.Exists(path);

        // Input order is kept, and the first spelling of a duplicate wins: "C:\A" followed by
        // "c:\a" yields only "C:\A".
        return filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path?.Trim()))
            .Where(path => pathExists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
