using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// 一次性能模式设置尝试的结构化结果。
/// </summary>
/// <param name="Succeeded">目标模式已经写入并确认。</param>
/// <param name="ConfirmedMode">实际确认的模式。</param>
/// <param name="Failure">可展示给用户的失败说明。</param>
public sealed record PerformanceModeSetResult(
    bool Succeeded,
    PerformanceModeValue? ConfirmedMode,
    PerformanceModeSetFailure Failure);
