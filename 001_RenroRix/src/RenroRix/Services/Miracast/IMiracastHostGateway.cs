/*
 * Defines the narrow surface over the Miracast host: async operations that start, switch, stop or
 * cancel projection and handle verify codes, driver updates, LanviRa conflicts and window lists,
 * plus eight events that push runtime changes back. StartAsync takes a device id, a mode and an
 * optional ulong window selection, while SwitchModeAsync takes only mode and window and names no
 * device. Projection mode crosses this boundary as an int, not as an enum.
 */
using RenroRix.Services.SmartShare;

namespace RenroRix.Services.Miracast;

/// <summary>
/// Narrow operation and event boundary over the Miracast host facade.
/// Miracast host facade 上收窄后的操作与事件边界。
/// </summary>
internal interface IMiracastHostGateway
{
    event Action<MiracastStateChange>? RuntimeStateChanged;
    event Action<MiracastFirstPictureChange>? FirstPictureChanged;
    event Action<string>? SelectWindowHideRequested;
    event Action<MiracastVerifyResultChange>? VerifyResultChanged;
    event Action<MiracastLanviRaProcessingRequest>? LanviRaProcessingRequested;
    event Action<MiracastLanviRaProcessingResolution>? LanviRaProcessingResolved;
    event Action<MiracastMonitorPositionChange>? MonitorPositionChanged;
    event Action<MiracastDeviceIdentityChange>? DeviceIdentityChanged;

    Task<bool> StartAsync(
        string deviceId,
        int mode,
        ulong? selectWindow,
        CancellationToken cancellationToken = default);
    Task<bool> SwitchModeAsync(
        int mode,
        ulong? selectWindow,
        CancellationToken cancellationToken = default);
    Task<bool> StopAsync(
        CancellationToken cancellationToken = default);
    Task<bool> CancelAsync(CancellationToken cancellationToken = default);
    Task<string> InvokeResultRawAsync(
        string method,
        string paramsJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The active device id is read, remembered and forgotten through these synchronous members,
    /// beside the async operations.
    /// </summary>
    string GetActiveDeviceId();
    void RememberActiveDevice(string deviceId);
    Task<bool> InputVerifyCodeAsync(string verifyCode, CancellationToken cancellationToken = default);
    Task<bool> NotifyVerifyCodeTimeoutAsync(CancellationToken cancellationToken = default);
    Task<bool> UpdateDriverAsync(
        string deviceId,
        bool cancel,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a request id and the user's choice; the returned status can report the request as not
    /// found or expired, apart from a plain failure.
    /// </summary>
    Task<MiracastLanviRaProcessingResolveStatus> ResolveLanviRaProcessingAsync(
        ulong requestId,
        bool confirmed,
        CancellationToken cancellationToken = default);
    Task<bool> NotifyWindowVisibilityAsync(
        bool visible,
        string deviceId,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MiracastWindowInfo>> GetWindowListAsync(
        CancellationToken cancellationToken = default);

    MiracastMonitorPosition GetMonitorPosition(string deviceId);
    /// <summary>
    /// Compares two device ids through the gateway instead of by string equality.
    /// </summary>
    bool AreDeviceIdsEquivalent(string firstDeviceId, string secondDeviceId);
    void ForgetActiveDevice(string deviceId);
}
