/*
 * Data-transfer shapes for thumbnail data. ThumbnailData carries an entry's sequence id, source
 * kind, device and copy source, plus a list of ClipboardThumbnailData items, each giving one
 * file's name, kind, size, completeness and payload text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalneLin.Models
{
    public class ThumbnailData
    {
        public int SeqId { get; set; }
        public ClipboardSyncDataSource Type { get; set; }
        /// <summary>
        /// String and list members start empty rather than null.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public List<ClipboardThumbnailData> ThumbnailDataList { get; set; } = [];
        public CopySource Source { get; set; }
    }

    public class ClipboardThumbnailData
    {
        public string FileName { get; set; } = string.Empty;
        public ThumbnailDataType DataType { get; set; }
        public ulong DataSize { get; set; }
        public bool IsCompleteData { get; set; }
        public string TransferData { get; set; } = string.Empty;

    }
}
