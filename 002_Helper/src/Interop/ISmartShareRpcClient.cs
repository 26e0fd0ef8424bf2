using TalneLin.Models;

namespace TalneLin.Interop
{
    public interface ISmartShareRpcClient : IDisposable
    {
        event Action<ClipboardSyncEventArgs>? ClipboardSyncEvent;
        event Action<string>? ShowClipboardMessage;
        event Action<List<ThumbnailData>>? RemoteClipboardListChanged;
        event Action<RequestResultEventArgs>? RequestResult;

        Task<bool> ShowClipboardListAsync(bool open = true);
        Task<bool> StartPasteAsync(int seqId, string deviceId, string? pasteTraceId = null);
        Task<bool> StartCopyAsync(int seqId, string deviceId);
        Task<bool> DeleteListItemAsync(int seqId, string deviceId);
        Task<bool> OpenRemoteUrlAsync(int seqId, string deviceId);
        Task<bool> GetSwitchAsync();
        Task<bool> SetSwitchAsync(bool enable);
    }
}
