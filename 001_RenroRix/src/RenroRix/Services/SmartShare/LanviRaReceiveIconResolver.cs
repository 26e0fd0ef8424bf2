/*
 * Picks the icon file name for an incoming transfer. It shows a device-type icon when the task was
 * not found by Lyra or has no files, a folder icon for tasks with several files, and otherwise the
 * per-file icon from LanviRaFileIconResolver. The task-based overloads derive a file count and
 * delegate to the primitive overloads.
 */
namespace RenroRix.Services.SmartShare;

internal static class LanviRaReceiveIconResolver
{
    internal static bool ShouldUseDeviceIcon(LanviRaTaskInfo task)
    {
        // A positive FileCount wins; zero or negative falls back to the number of parsed file
        // entries, e.g. FileCount 0 with three entries gives 3.
        int fileCount = task.FileCount > 0 ? task.FileCount : task.Files.Count;
        return ShouldUseDeviceIcon(task.FoundByLyra, fileCount);
    }

    internal static string GetIconFileName(LanviRaTaskInfo task, string fileName)
    {
        int fileCount = task.FileCount > 0 ? task.FileCount : task.Files.Count;
        return GetIconFileName(task.DeviceType, task.FoundByLyra, fileCount, fileName);
    }

    internal static bool ShouldUseDeviceIcon(bool foundByLyra, int fileCount)
    {
        return !foundByLyra || fileCount <= 0;
    }

    internal static string GetIconFileName(
        int deviceType,
        bool foundByLyra,
        int fileCount,
        string fileName)
    {
        if (ShouldUseDeviceIcon(foundByLyra, fileCount))
        {
            return GetDeviceIconFileName(deviceType);
        }

        // Example: foundByLyra true with fileCount 2 gives drop_folder.svg, while fileCount 1 uses
        // the icon for that file's name.
        return fileCount > 1
            ? "drop_folder.svg"
            : LanviRaFileIconResolver.GetIconFileName(fileName);
    }

    internal static string GetDeviceIconFileName(int deviceType)
    {
        // Unknown types, including negatives, fall back to the same phone icon as type 1.
        return deviceType switch
        {
            0 => "lanviraPc.svg",
            1 => "lanviraPhone.svg",
            2 => "lanviraPad.svg",
            3 => "ApplePhone.svg",
            4 => "ApplePad.svg",
            5 => "ApplePC.svg",
            _ => "lanviraPhone.svg"
        };
    }
}
