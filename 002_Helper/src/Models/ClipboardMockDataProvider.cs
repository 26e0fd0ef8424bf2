/*
 * Supplies a fixed set of sample clipboard entries, switched on by an environment variable, so the
 * list view can be shown without real clipboard data. IsEnabled interprets the variable's raw
 * value. CreateModels builds the entries, using three icon resources as thumbnails.
 */
using System.Windows.Media;
using TalneLin.Helper;

namespace TalneLin.Models;

internal static class ClipboardMockDataProvider
{
    internal const string EnvironmentVariableName = "XPM2_USE_CLIPBOARD_MOCK_DATA";

    /// <summary>
    /// Accepts "1", "true", "yes" or "on" in any letter case, with no trimming. Null, empty, "0",
    /// "false" or " true" all give false.
    /// </summary>
    internal static bool IsEnabled(string? value)
    {
        return value is not null &&
               (value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("on", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns seven entries with SeqId -1 down to -7. They cover local text, remote incomplete
    /// text, a link, an image, a video, multiple files and a mixed entry, so every template kind
    /// appears.
    /// </summary>
    internal static IReadOnlyList<ClipDataModel> CreateModels()
    {
        // The as casts mean a missing or non-image resource leaves the icon null instead of
        // throwing.
        var imageIcon = ResourceHelper.Instance.FindResource("ImageFileImage") as ImageSource;
        var videoIcon = ResourceHelper.Instance.FindResource("VideoFileImage") as ImageSource;
        var documentIcon = ResourceHelper.Instance.FindResource("WordFileImage") as ImageSource;

        return
        [
            new TextModel
            {
                // The text entries get DataType from TextModel's constructor. The three plain
                // ClipDataModel entries below set DataType themselves, and only the link entry's
                // Title passes TextModel.IsLink. Setting IsCompleteData works here because its
                // setter is internal.
                SeqId = -1,
                DeviceId = "debug-local",
                CopySource = CopySource.LOCAL_DATA,
                DataSource = ClipboardSyncDataSource.PC,
                Title = "这是本机的普通文本，用于验证单行与换行的展示效果。"
            },
            new TextModel
            {
                SeqId = -2,
                DeviceId = "debug-phone",
                CopySource = CopySource.REMOTE_DATA,
                DataSource = ClipboardSyncDataSource.PHONE,
                DeviceName = "测试手机",
                Title = "这是一段来自手机的较长文本，用于验证远端来源信息、两行省略和卡片高度。",
                IsCompleteData = false
            },
            new TextModel
            {
                SeqId = -3,
                DeviceId = "debug-pad",
                CopySource = CopySource.REMOTE_DATA,
                DataSource = ClipboardSyncDataSource.Pad,
                DeviceName = "测试平板",
                Title = "https://www.sample.example/"
            },
            new ClipDataModel
            {
                SeqId = -4,
                DeviceId = "debug-image",
                CopySource = CopySource.LOCAL_DATA,
                DataSource = ClipboardSyncDataSource.PC,
                DataType = DataTypes.ImageType,
                Title = "debug-image.png",
                ThumbImages = imageIcon == null ? null : [imageIcon]
            },
            new ClipDataModel
            {
                SeqId = -5,
                DeviceId = "debug-video",
                CopySource = CopySource.REMOTE_DATA,
                DataSource = ClipboardSyncDataSource.PHONE,
                DeviceName = "测试手机",
                DataType = DataTypes.VideoType,
                Title = "debug-video.mp4",
                ThumbImages = videoIcon == null ? null : [videoIcon]
            },
            new ClipDataModel
            {
                SeqId = -6,
                DeviceId = "debug-files",
                CopySource = CopySource.REMOTE_DATA,
                DataSource = ClipboardSyncDataSource.PC,
                DeviceName = "测试电脑",
                DataType = DataTypes.FileType,
                IsMultipleFile = true,
                Title = "3 个文件",
                FileName = "debug-report.docx",
                ThumbImages = documentIcon == null ? null : [documentIcon, imageIcon!, videoIcon!]
            },
            new MixedModel
            {
                SeqId = -7,
                DeviceId = "debug-mixed",
                CopySource = CopySource.REMOTE_DATA,
                DataSource = ClipboardSyncDataSource.Pad,
                DeviceName = "测试平板",
                Title = "图文笔记内容，用于验证图文卡片的布局与来源信息。",
                ThumbImages = imageIcon == null ? null : [imageIcon]
            }
        ];
    }
}
