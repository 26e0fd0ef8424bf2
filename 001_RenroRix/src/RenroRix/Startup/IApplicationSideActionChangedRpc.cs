using System.Threading;
using System.Threading.Tasks;

namespace RenroRix.Startup;

/// <summary>
/// Transitional ActionManager startup adapter for ApplicationSideActionChanged.
/// ActionManager 启动阶段 ApplicationSideActionChanged 过渡适配边界。
/// </summary>
internal interface IApplicationSideActionChangedRpc
{
    /// <summary>
    /// Sends the Unix socket notification and returns the raw JSON response string.
    /// 发送 Unix socket 通知并返回原始 JSON 响应字符串。
    /// </summary>
    Task<string> NotifyAsync(CancellationToken cancellationToken);
}
