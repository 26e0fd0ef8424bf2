/*
 * Classifies file names by their extension. A lazily created singleton reports whether a name is a
 * video and maps other extensions to coarse category names, checking for video first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TalneLin.Helper
{
    public class FileTypeHelper
    {
        private static readonly Lazy<FileTypeHelper> _instance = new Lazy<FileTypeHelper>(() =>
        {
            return new FileTypeHelper();
        });
        public static FileTypeHelper Instance
        {
            get { return _instance.Value; }
        }

        private FileTypeHelper()
        {

        }


        /// <summary>
        /// 是否是视频文件
        /// </summary>
        public bool IsVideoFile(string filename)
        {
            // Null, blank and extension-less names are never videos; the set lookup ignores case,
            // so "clip.MKV" counts as a video.
            if (string.IsNullOrWhiteSpace(filename))
            {
                return false;
            }
            string ext = Path.GetExtension(filename);
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }
            return VideoExts.Contains(ext);
        }
        
        /// <summary>
        /// Entries carry a leading dot, matching what Path.GetExtension returns.
        /// </summary>
        private static readonly HashSet<string> VideoExts =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ".mp4", ".rmvb", ".mpg", ".mpeg", ".rm", ".mkv", ".asf", ".wmv", ".flv",
                ".avi", ".mov", ".m4v", ".vob"
            };
		
		/// <summary>
        /// 根据文件扩展名返回类型
        /// </summary>
        public string GetFileType(string filename)
        {
            // A null name yields an empty extension, and since IsVideoFile rejects null, the
            // result is "Unknown".
            string ext = Path.GetExtension(filename)?.ToLowerInvariant() ?? string.Empty;

            if (IsVideoFile(filename))
            {
                // 编译期常量，零 new
                return "Video";
            }

            // Extensions are compared after lower-casing, so "Report.DOCX" gives "Word";
            // extensions not listed, including none at all, fall through to "Unknown".
            if (ext == ".doc" || ext == ".docx") return "Word";
            if (ext == ".ppt" || ext == ".pptx") return "Ppt";
            if (ext == ".xls" || ext == ".xlsx") return "Excel";
            if (ext == ".pdf") return "Pdf";
            if (ext == ".txt") return "Text";
            if (ext == ".mp3" || ext == ".wav" || ext == ".ogg" || ext == ".flac") return "Audio";
            if (ext == ".tar" || ext == ".zip" || ext == ".rar" || ext == ".7z") return "Archive";

            return "Unknown";
        }
    }
}
