/*
 * Implements the Miracast host gateway by forwarding every event subscription and every call to
 * the SmartShareService singleton, so this class keeps no state of its own. The event add and
 * remove accessors attach handlers straight to the matching host events, so the host raises them
 * and owns the subscriber lists. Methods hand back the host's results unchanged. Active-device
 * tracking, window and monitor queries and device id comparison all happen in the host.
 */
using RenroRix.Services.SmartShare;

namespace RenroRix.Services.Miracast;

internal sealed class SmartShareMiracastHostGateway : IMiracastHostGateway
{
    /// <summary>
    /// The singleton is read again on every access rather than cached, so each call and each
    /// subscription reaches whatever instance the property returns at that moment.
    /// </summary>
    private SmartShareService Host => SmartShareService.Instance;

    /// <summary>
    /// Handlers go onto the host's event. Unsubscribing must pass the same delegate instance,
    /// because removal from a multicast delegate matches by delegate equality.
    /// </summary>
    public event Action<MiracastStateChange>? RuntimeStateChanged
    {
        add => Host.MiracastRuntimeStateChanged += value;
        remove => Host.MiracastRuntimeStateChanged -= value;
    }

    public event Action<MiracastFirstPictureChange>? FirstPictureChanged
    {
        add => Host.MiracastFirstPictureChanged += value;
        remove => Host.MiracastFirstPictureChanged -= value;
    }

    public event Action<string>? SelectWindowHideRequested
    {
        add => Host.MiracastSelectWindowHideRequested += value;
        remove => Host.MiracastSelectWindowHideRequested -= value;
    }

    public event Action<MiracastVerifyResultChange>? VerifyResultChanged
    {
        add => Host.MiracastVerifyResultChanged += value;
        remove => Host.MiracastVerifyResultChanged -= value;
    }

    public event Action<MiracastLanviRaProcessingRequest>? LanviRaProcessingRequested
    {
        add => Host.MiracastLanviRaProcessingRequested += value;
        remove => Host.MiracastLanviRaProcessingRequested -= value;
    }

    public event Action<MiracastLanviRaProcessingResolution>? LanviRaProcessingResolved
    {
        add => Host.MiracastLanviRaProcessingResolved += value;
        remove => Host.MiracastLanviRaProcessingResolved -= value;
    }

    public event Action<MiracastMonitorPositionChange>? MonitorPositionChanged
    {
        add => Host.MiracastMonitorPositionChanged += value;
        remove => Host.MiracastMonitorPositionChanged -= value;
    }

    public event Action<MiracastDeviceIdentityChange>? DeviceIdentityChanged
    {
        add => Host.MiracastDeviceIdentityChanged += value;
        remove => Host.MiracastDeviceIdentityChanged -= value;
    }

    /// <summary>
    /// The host's task is returned directly and is not awaited here, so its exceptions and its
    /// cancellation reach the caller through that same task.
    /// </summary>
    public Task<bool> StartAsync(string deviceId, int mode, ulong? selectWindow, CancellationToken cancellationToken = default)
        => Host.StartMiracastAsync(deviceId, mode, selectWindow, cancellationToken);

    public Task<bool> SwitchModeAsync(int mode, ulong? selectWindow, CancellationToken cancellationToken = default)
        => Host.SwitchMiracastModeAsync(mode, selectWindow, cancellationToken);

    public Task<bool> StopAsync(CancellationToken cancellationToken = default)
        => Host.StopMiracastAsync();

    public Task<bool> CancelAsync(CancellationToken cancellationToken = default)
        => Host.CancelMiracastAsync(cancellationToken);

    /// <summary>
    /// The method name and JSON parameters pass through as raw strings, and no parsing of either
    /// side happens in this class.
    /// </summary>
    public Task<string> InvokeResultRawAsync(string method, string paramsJson, CancellationToken cancellationToken = default)
        => Host.InvokeResultRawAsync(method, paramsJson, cancellationToken);

    public string GetActiveDeviceId() => Host.GetActiveMiracastDeviceId();

    /// <summary>
    /// The host holds the remembered active device, so this method, GetActiveDeviceId and
    /// ForgetActiveDevice all act on the same shared record.
    /// </summary>
    public void RememberActiveDevice(string deviceId) => Host.RememberActiveMiracastDevice(deviceId);

    public Task<bool> InputVerifyCodeAsync(string verifyCode, CancellationToken cancellationToken = default)
        => Host.InputMiracastVerifyCodeAsync(verifyCode);

    public Task<bool> NotifyVerifyCodeTimeoutAsync(CancellationToken cancellationToken = default)
        => Host.NotifyMiracastVerifyCodeTimeoutAsync();

    public Task<bool> UpdateDriverAsync(string deviceId, bool cancel, CancellationToken cancellationToken = default)
        => Host.UpdateMiracastDriverAsync(deviceId, cancel);

    public Task<MiracastLanviRaProcessingResolveStatus> ResolveLanviRaProcessingAsync(ulong requestId, bool confirmed, CancellationToken cancellationToken = default)
        => Host.ResolveMiracastLanviRaProcessingAsync(requestId, confirmed, cancellationToken);

    public Task<bool> NotifyWindowVisibilityAsync(bool visible, string deviceId, CancellationToken cancellationToken = default)
        => Host.NotifyMiracastWindowVisibilityAsync(visible, deviceId, cancellationToken);

    public Task<IReadOnlyList<MiracastWindowInfo>> GetWindowListAsync(CancellationToken cancellationToken = default)
        => Host.GetMiracastWindowListAsync(cancellationToken);

    public MiracastMonitorPosition GetMonitorPosition(string deviceId) => Host.GetMiracastMonitorPosition(deviceId);

    /// <summary>
    /// The comparison is left to the host, so every caller of this gateway matches device ids by
    /// the same rule.
    /// </summary>
    public bool AreDeviceIdsEquivalent(string firstDeviceId, string secondDeviceId)
        => Host.AreMiracastDeviceIdsEquivalent(firstDeviceId, secondDeviceId);

    public void ForgetActiveDevice(string deviceId) => Host.ForgetActiveMiracastDevice(deviceId);
}
