/*
 * Builds the name text and the size text for a selected tray entry from its file name, folder flag
 * and file count, using the localized file-count format.
 */
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.LanviRa.ViewModels;

// 文件列表的名称和数量提示从选择器元数据统一生成。
internal static class LanviRaTransferMetadata
{
    // 数量不合法时至少按一个传输单元显示。
    internal static int NormalizeFileCount(int fileCount)
    {
        return Math.Max(1, fileCount);
    }

    // 托盘条目可能是文件也可能是文件夹，文件夹在有数量时附带数量提示。
    internal static string GetMenuSelectionNameText(LanviRaMenuSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // Only the name is trimmed. A file, or a folder whose count is not positive, returns just
        // the name.
        var name = selection.FileName.Trim();
        if (!selection.IsFolder || selection.FileCount <= 0)
        {
            return name;
        }

        // For a folder named "Docs" with count 3, the result is "Docs", then the formatted count,
        // both wrapped in full-width parentheses.
        return name + "（" +
               string.Format(Strings.LanviRa_FileCount, selection.FileCount) +
               "）";
    }

    // 文件夹显示正在计算；其他条目显示数量提示。
    internal static string GetMenuSelectionSizeText(LanviRaMenuSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // A folder always gets the calculating text, whatever its count. A file with a count of 0
        // or less is shown as 1 through NormalizeFileCount.
        return selection.IsFolder
            ? Strings.LanviRa_CalculatingSize
            : string.Format(
                Strings.LanviRa_FileCount,
                NormalizeFileCount(selection.FileCount));
    }
}
