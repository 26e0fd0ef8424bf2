/*
 * Describes one clipboard history entry for display: its source, content kind, titles and
 * thumbnails. TextModel and MixedModel fix DataType in their constructors, and TextModel also
 * decides whether its Title is a plain web link.
 */
using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TalneLin.Properties;

namespace TalneLin.Models
{
    public class ClipDataModel
    {

        public int SeqId { get; set; }
        public string DeviceId { get; set; }
        public string Title { get => title; set => title = value; }
        public ClipboardSyncDataSource DataSource { get; set; }
        public ImageSource[] ThumbImages { get; set; }
        public DataTypes DataType { get; set; }
        public CopySource CopySource { get; set; }
        /// <summary>
        /// Starts true; only code in this assembly can mark an entry as incomplete.
        /// </summary>
        public bool IsCompleteData { get; internal set; } = true;
        public bool IsMultipleFile { get; set; }
        /// <summary>
        /// Local entries show no source line. Any other CopySource formats Resources.SourceTitle
        /// with the device-kind label from GetTypeName, so the getter's result depends only on
        /// CopySource and DataSource.
        /// </summary>
        public string DeviceName { get => CopySource != CopySource.LOCAL_DATA ? string.Format(Resources.SourceTitle, GetTypeName(DataSource)) : string.Empty; set => deviceName = value; }
        public string FileName { get => fileName; set => fileName = value; }

        private string fileName;
        private string deviceName;
        private string title;

        /// <summary>
        /// Any source outside the four listed kinds gets the generic Device label.
        /// </summary>
        private string GetTypeName(ClipboardSyncDataSource dataSource)
        {
            return dataSource switch
            {
                ClipboardSyncDataSource.Tv => Resources.TV,
                ClipboardSyncDataSource.PHONE => Resources.Phone,
                ClipboardSyncDataSource.Pad => Resources.Pad,
                ClipboardSyncDataSource.PC => Resources.PC,
                _ => Resources.Device,
            };
        }
    }

    public class MixedModel : ClipDataModel
    {
        public MixedModel() : base()
        {
            DataType = DataTypes.MixedType;
        }
        public string Content { get; set; }
        public string PictureUrl { get; set; }
    }
    public class TextModel : ClipDataModel
    {
        public TextModel() : base()
        {
            DataType = DataTypes.TextType;
        }
        private static readonly char[] UrlWhitespaceChars = [' ', '\t', '\r', '\n'];

        /// <summary>
        /// Evaluated on every read. Empty or whitespace titles are false without any parsing.
        /// </summary>
        public bool IsLink => !string.IsNullOrWhiteSpace(Title) && IsValidUrl(Title);

        private static bool IsValidUrl(string input)
        {
            string trimmed = input.Trim();
            if (trimmed.IndexOfAny(UrlWhitespaceChars) >= 0)
                return false;
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
                return false;
            return !string.IsNullOrWhiteSpace(uri.Host) &&
                   (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }
    }
}
