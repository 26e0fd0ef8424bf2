namespace TalneLin.Interop
{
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
