namespace RenroRix.Services.Miracast;

/// <summary>
/// Product-facing retry and busy text resources owned by Miracast host side.
/// Miracast host 侧持有的用户可见重试文本与设备忙碌文本资源。
/// </summary>
internal interface IMiracastRuntimeText
{
    /// <summary>
    /// Both texts are read-only, and each implementation chooses the wording shown to users.
    /// </summary>
    string ConnectFailedRetry { get; }
    string DeviceBusy { get; }
}
