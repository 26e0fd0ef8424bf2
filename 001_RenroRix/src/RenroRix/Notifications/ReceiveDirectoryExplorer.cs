using System.ComponentModel;
using System.Diagnostics;

namespace RenroRix.Notifications;

/// <summary>Opens the LanviRa receive folder in Explorer, selecting the received file when there is one.</summary>
internal static class ReceiveDirectoryExplorer
{
    internal static void Open(string? folder, string? fileToSelect, Action<int> onError)
    {
        var arguments = !string.IsNullOrEmpty(fileToSelect) && File.Exists(fileToSelect)
            ? $"/select,\"{fileToSelect}\""
            : $"\"{folder}\"";
        if (string.IsNullOrEmpty(fileToSelect) && !Directory.Exists(folder))
        {
            onError(unchecked((int)0x80070003)); // HRESULT_FROM_WIN32(ERROR_PATH_NOT_FOUND)
            return;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            onError(ex.HResult);
        }
    }
}
