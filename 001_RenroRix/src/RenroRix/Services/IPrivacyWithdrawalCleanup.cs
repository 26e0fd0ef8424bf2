namespace RenroRix.Services;

/// <summary>
/// Privacy-withdrawal cleanup contributor contract.
/// 隐私撤回清理贡献方契约。
/// </summary>
internal interface IPrivacyWithdrawalCleanup
{
    /// <summary>
    /// Releases contributor-owned runtime state accumulated during this process run.
    /// 释放贡献方在当前进程运行期间累积的运行时状态。
    /// </summary>
    Task CleanupAsync(CancellationToken cancellationToken = default);
}
