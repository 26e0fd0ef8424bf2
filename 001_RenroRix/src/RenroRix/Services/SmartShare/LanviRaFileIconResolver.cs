/*
 * Maps a file name or a bare extension to the name of an SVG icon, falling back to
 * drop_unknown.svg for anything blank or unrecognized. GetIconFileName extracts the extension and
 * hands it to GetIconFileNameFromExtension, which does all the matching.
 */
using System;
using System.IO;

namespace RenroRix.Services.SmartShare;

internal static class LanviRaFileIconResolver
{
    public static string GetIconFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "drop_unknown.svg";
        }

        string extension;
        // An ArgumentException from Path.GetExtension becomes an empty extension, which ends in
        // the unknown icon.
        try
        {
            extension = Path.GetExtension(fileName);
        }
        catch (ArgumentException)
        {
            extension = string.Empty;
        }

        return GetIconFileNameFromExtension(extension);
    }

    public static string GetIconFileNameFromExtension(string? extension)
    {
        // Trimming, lowercasing and adding a missing dot let " PNG", "png" and ".png" all reach
        // drop_image.svg.
        var normalized = extension?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.Length > 0 && normalized[0] != '.')
        {
            normalized = "." + normalized;
        }

        // These lists are separate from LanviRaFileCategoryHelper's sets: .heic gets the unknown
        // icon here though it counts as an image there, while .raw and .rmvb get icons here but
        // count as Unknown there.
        return normalized switch
        {
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or ".svg" or ".ico" or ".tiff" or ".tif" or ".raw" => "drop_image.svg",
            ".avi" or ".wmv" or ".mov" or ".mkv" or ".ts" or ".mp4" or ".rmvb" or ".webm" or ".flv" or ".m4v" or ".3gp" or ".3gpp" or ".mpeg" => "drop_video.svg",
            ".zip" or ".rar" or ".7z" or ".7zip" or ".tar" or ".gz" or ".bz2" => "drop_zip.svg",
            ".apk" => "drop_apk.svg",
            ".mp3" or ".wav" or ".wma" or ".flac" or ".voc" or ".aac" or ".m4a" or ".ogg" => "drop_mp3.svg",
            ".exe" or ".msi" or ".com" or ".bat" or ".hta" or ".vbs" or ".scr" or ".cmd" or ".reg" or ".js" or ".ps1" => "drop_exe.svg",
            ".psd" => "drop_psd.svg",
            ".pdf" => "drop_pdf.svg",
            ".doc" or ".docx" or ".rtf" => "drop_doc.svg",
            ".xls" or ".xlsx" or ".csv" => "drop_xls.svg",
            ".ppt" or ".pptx" => "drop_ppt.svg",
            ".txt" or ".text" or ".htm" or ".html" or ".log" or ".ini" or ".cfg" or ".json" or ".xml" => "drop_txt.svg",
            _ => "drop_unknown.svg",
        };
    }
}
