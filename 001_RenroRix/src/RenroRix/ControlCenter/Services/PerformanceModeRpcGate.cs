namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Application-wide single-entry gate used to serialize RPC calls.
/// </summary>
internal static class PerformanceModeRpcGate
{
    /// <summary>
    /// Initial and maximum count of 1, so only one RPC caller proceeds at a time.
    /// </summary>
    internal static SemaphoreSlim Instance { get; } = new(1, 1);
}
