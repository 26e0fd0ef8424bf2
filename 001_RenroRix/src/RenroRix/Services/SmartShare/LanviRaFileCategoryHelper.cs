/*
 * Sorts a batch of files into Image, Video, LivePhoto or Unknown, and builds count-formatted
 * notification titles for each category from the Strings resources. Classify works on received
 * file records and ClassifyByPaths on local paths for sending. Both match extensions, leading dot
 * included, against two shared case-insensitive sets. Both return Unknown for an empty list or for
 * any entry, other than a live photo, that lacks a name or extension. The title builders take that
 * category plus a count; the receive-side builders have a LivePhoto variant, while the send-side
 * ones fall back to the generic text for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// 根据文件名后缀或文件路径对一组文件进行粗粒度分类（用于气泡通知文案如
/// "已收到 N 张图片" / "已收到 N 段视频"）。
///
/// 用于判断类别的扩展名：
/// 图片: jpg, jpeg, png, gif, bmp, webp, heic, heif, tiff, tif, svg, ico
/// 视频: mp4, avi, mov, mkv, wmv, flv, webm, m4v, 3gp, ts, mts, m2ts
/// 其余后缀（如 apk/zip/pdf/mp3/文档等）一律归为 Unknown，沿用通用文案。
/// </summary>
public static class LanviRaFileCategoryHelper
{
    /// <summary>
    /// The comparer makes lookups ignore case, so ".JPG" and ".Heic" match; entries keep the dot
    /// because Path.GetExtension returns it.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp",
        ".heic", ".heif", ".tiff", ".tif", ".svg", ".ico",
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".avi", ".mov", ".mkv", ".wmv", ".flv", ".webm",
        ".m4v", ".3gp", ".ts", ".mts", ".m2ts",
    };

    /// <summary>
    /// 根据已知的 <see cref="LanviRaFileInfo"/> 集合判定类别。
    /// </summary>
    public static LanviRaFileCategory Classify(IReadOnlyList<LanviRaFileInfo> files)
    {
        // Null and empty lists both yield Unknown before any flag is set.
        if (files == null || files.Count == 0)
        {
            return LanviRaFileCategory.Unknown;
        }

        var anyImage = false;
        var anyLivePhoto = false;
        var anyVideo = false;
        var anyOther = false;

        foreach (var file in files)
        {
            // Live photo entries are counted before the name check, so they need no file name or
            // extension.
            if (file.IsLivePhoto)
            {
                anyLivePhoto = true;
                continue;
            }

            // One non-live entry with a blank name or no extension makes the whole batch Unknown:
            // ["a.jpg", "README"] stops at the second file.
            if (string.IsNullOrWhiteSpace(file.FileName))
            {
                return LanviRaFileCategory.Unknown;
            }

            // The extension is taken from the last dot, so "clip.backup.mp4" gives ".mp4".
            var ext = Path.GetExtension(file.FileName);
            if (string.IsNullOrEmpty(ext))
            {
                return LanviRaFileCategory.Unknown;
            }

            if (ImageExtensions.Contains(ext))
            {
                anyImage = true;
            }
            else if (VideoExtensions.Contains(ext))
            {
                anyVideo = true;
            }
            else
            {
                // Any extension outside both sets, such as .pdf, marks the batch as mixed.
                anyOther = true;
            }
        }

        // 全是图片（或实况照片的一部分）
        if (!anyImage && anyLivePhoto && !anyVideo && !anyOther)
        {
            // Reached only when every entry is a live photo; a live photo mixed with plain images
            // falls through to the next check instead.
            return LanviRaFileCategory.LivePhoto;
        }

        // Live photos are not excluded here, so [a.jpg, live photo] returns Image.
        if (anyImage && !anyVideo && !anyOther)
        {
            return LanviRaFileCategory.Image;
        }

        // 全是视频
        if (!anyImage && !anyLivePhoto && anyVideo && !anyOther)
        {
            // Requires no live photos, so a video plus a live photo ends as Unknown.
            return LanviRaFileCategory.Video;
        }

        // 混合/未知类型
        return LanviRaFileCategory.Unknown;
    }

    /// <summary>
    /// 按文件类别和数量生成"接收完成"标题。
    /// 未知类别时退化到通用 "已收到 N 个文件"。
    /// </summary>
    public static string GetReceiveTitle(LanviRaFileCategory category, int count)
    {
        // Each builder formats the count into a resource template picked by category; Unknown and
        // any other value use the generic files text.
        return category switch
        {
            LanviRaFileCategory.Image => string.Format(RenroRix.Resources.Strings.LanviRa_ReceiveNotificationTitleImage, count),
            LanviRaFileCategory.Video => string.Format(RenroRix.Resources.Strings.LanviRa_ReceiveNotificationTitleVideo, count),
            LanviRaFileCategory.LivePhoto => string.Format(RenroRix.Resources.Strings.LanviRa_ReceiveNotificationTitleLivePhoto, count),
            _ => string.Format(RenroRix.Resources.Strings.LanviRa_ReceiveNotificationTitle, count),
        };
    }

    public static string GetReceivingTitle(LanviRaFileCategory category, int count)
    {
        return category switch
        {
            LanviRaFileCategory.Image => string.Format(RenroRix.Resources.Strings.LanviRa_ReceivingNotificationTitleImage, count),
            LanviRaFileCategory.Video => string.Format(RenroRix.Resources.Strings.LanviRa_ReceivingNotificationTitleVideo, count),
            LanviRaFileCategory.LivePhoto => string.Format(RenroRix.Resources.Strings.LanviRa_ReceivingNotificationTitleLivePhoto, count),
            _ => string.Format(RenroRix.Resources.Strings.LanviRa_ReceivingNotificationTitle, count),
        };
    }

    public static string GetDeviceReceivingTitle(LanviRaFileCategory category, int count)
    {
        return category switch
        {
            LanviRaFileCategory.Image => string.Format(RenroRix.Resources.Strings.LanviRa_ReceivingFilesCountImage, count),
            LanviRaFileCategory.Video => string.Format(RenroRix.Resources.Strings.LanviRa_ReceivingFilesCountVideo, count),
            LanviRaFileCategory.LivePhoto => string.Format(RenroRix.Resources.Strings.LanviRa_ReceivingFilesCountLivePhoto, count),
            _ => string.Format(RenroRix.Resources.Strings.LanviRa_ReceivingFilesCount, count),
        };
    }

    public static string GetSuccessTitle(LanviRaFileCategory category, int count)
    {
        return category switch
        {
            LanviRaFileCategory.Image => string.Format(RenroRix.Resources.Strings.LanviRa_ReceiveSuccessImage, count),
            LanviRaFileCategory.Video => string.Format(RenroRix.Resources.Strings.LanviRa_ReceiveSuccessVideo, count),
            LanviRaFileCategory.LivePhoto => string.Format(RenroRix.Resources.Strings.LanviRa_ReceiveSuccessLivePhoto, count),
            _ => string.Format(RenroRix.Resources.Strings.LanviRa_ReceiveSuccessMultiple, count),
        };
    }

    /// <summary>
    /// The send-side builders have no LivePhoto case, so that category gets the generic text here.
    /// </summary>
    public static string GetSendPreparingTitle(LanviRaFileCategory category, int count)
    {
        return category switch
        {
            LanviRaFileCategory.Image => string.Format(RenroRix.Resources.Strings.LanviRa_PreparingFilesImage, count),
            LanviRaFileCategory.Video => string.Format(RenroRix.Resources.Strings.LanviRa_PreparingFilesVideo, count),
            _ => string.Format(RenroRix.Resources.Strings.LanviRa_PreparingFiles, count),
        };
    }

    public static string GetSendWaitingTitle(LanviRaFileCategory category, int count)
    {
        return category switch
        {
            LanviRaFileCategory.Image => string.Format(RenroRix.Resources.Strings.LanviRa_WaitingToSendFilesImage, count),
            LanviRaFileCategory.Video => string.Format(RenroRix.Resources.Strings.LanviRa_WaitingToSendFilesVideo, count),
            _ => string.Format(RenroRix.Resources.Strings.LanviRa_WaitingToSendFiles, count),
        };
    }

    public static string GetSendTransferringTitle(LanviRaFileCategory category, int count)
    {
        return category switch
        {
            LanviRaFileCategory.Image => string.Format(RenroRix.Resources.Strings.LanviRa_TransferringFilesImage, count),
            LanviRaFileCategory.Video => string.Format(RenroRix.Resources.Strings.LanviRa_TransferringFilesVideo, count),
            _ => string.Format(RenroRix.Resources.Strings.LanviRa_TransferringFiles, count),
        };
    }

    public static string GetSendSuccessTitle(LanviRaFileCategory category, int count)
    {
        return category switch
        {
            LanviRaFileCategory.Image => string.Format(RenroRix.Resources.Strings.LanviRa_SendSuccessImage, count),
            LanviRaFileCategory.Video => string.Format(RenroRix.Resources.Strings.LanviRa_SendSuccessVideo, count),
            _ => string.Format(RenroRix.Resources.Strings.LanviRa_SendSuccessMultiple, count),
        };
    }

    /// <summary>
    /// 根据本地文件路径集合直接判定发送类别，用于发送时气泡文案。
    /// </summary>
    public static LanviRaFileCategory ClassifyByPaths(IReadOnlyList<string> filePaths)
    {
        if (filePaths == null || filePaths.Count == 0)
        {
            return LanviRaFileCategory.Unknown;
        }

        // Unlike in Classify, these flags mean "every path so far is an image" and "every path so
        // far is a video"; they start true and only ever get cleared.
        var anyImage = true;
        var anyVideo = true;

        foreach (var path in filePaths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return LanviRaFileCategory.Unknown;
            }

            var ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext))
            {
                return LanviRaFileCategory.Unknown;
            }

            // The two sets share no extension, so each path clears at least one flag; .ts, for
            // instance, is only in the video set and clears the image flag.
            if (!ImageExtensions.Contains(ext))
            {
                anyImage = false;
            }

            if (!VideoExtensions.Contains(ext))
            {
                anyVideo = false;
            }

            // Stops at the first path that breaks both runs: for [a.png, b.mp4], a.png clears the
            // video flag and b.mp4 clears the image flag, so the result is Unknown.
            if (!anyImage && !anyVideo)
            {
                return LanviRaFileCategory.Unknown;
            }
        }

        // Image wins when every path was an image.
        if (anyImage)
        {
            return LanviRaFileCategory.Image;
        }

        if (!anyVideo)
        {
            return LanviRaFileCategory.Unknown;
        }

        // For example, [a.mp4, b.MKV] keeps only the video flag and ends here.
        return LanviRaFileCategory.Video;
    }
}
