namespace RenroRix.Services.Miracast;

/// <summary>
/// Activates one Miracast source window selected by its Windows HWND.
/// 按 Windows HWND 激活用户选择的 Miracast 源窗口。
/// </summary>
internal interface IMiracastWindowActivator
{
    /// <summary>
    /// Activates one selected window and returns whether Windows focus was confirmed.
    /// 激活用户选择的窗口，并返回 Windows 焦点是否已经确认。
    /// </summary>
    bool TryActivate(ulong hwnd);
}
