namespace TalneLin.Interop
{
    public class ClipboardSyncEventArgs
    {
        public string EventType { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public string DeviceId { get; init; } = "";
        public int SeqId { get; init; }
        public long TotalLength { get; init; }
        public long TransferredLength { get; init; }
        public string? ErrorType { get; init; }
    }

    public class ClipboardDialogEventArgs
    {
        public int EventId { get; init; }
        public string DeviceId { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public string FileName { get; init; } = "";
    }

    public class TransferProgressEventArgs
    {
        public int EventId { get; init; }
        public long TotalSize { get; init; }
        public long CurrentSize { get; init; }
    }

    public class RequestResultEventArgs
    {
        public int SeqId { get; init; }
        public string DeviceId { get; init; } = "";
        public int ErrorType { get; init; }
    }

    public static class SmartShareRpcClientFactory
    {
        public static ISmartShareRpcClient Create() => new SmartShareRpcClient();
    }
}
