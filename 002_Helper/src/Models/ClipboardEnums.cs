namespace TalneLin.Models
{
    public enum ClipboardSyncDataSource
    {
        PC = 0,
        PHONE = 1,
        Pad = 2,
        Tv = 3
    }

    public enum CopySource
    {
        LOCAL_DATA = 0,
        REMOTE_DATA = 1
    }

    public enum DataTypes
    {
        TextType,
        FileType,
        ImageType,
        MixedType,
        VideoType
    }

    public enum ThumbnailDataType
    {
        Thumbnail_TEXT = 0,
        Thumbnail_HTML = 1,
        Thumbnail_IMAGE = 2,
        Thumbnail_FILE = 3
    }
}
