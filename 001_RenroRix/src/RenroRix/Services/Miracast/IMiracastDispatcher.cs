namespace RenroRix.Services.Miracast;

/// <summary>
/// Minimal UI dispatcher abstraction used by Miracast host-event handlers.
/// Miracast host 事件处理器使用的最小 UI dispatcher 抽象。
/// </summary>
internal interface IMiracastDispatcher
{
    /// <summary>
    /// Post returns void, so the caller gets no completion or failure signal for the queued action.
    /// </summary>
    void Post(Action action);
}
