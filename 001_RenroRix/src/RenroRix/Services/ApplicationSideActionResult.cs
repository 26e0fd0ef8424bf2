using System.Text.Json;

namespace RenroRix.Services;

/// <summary>
/// Pairs a TargetCode with a JSON body whose Code field mirrors it: 0 success, -1 failure, -2
/// parameter error. A targetOut passed to Succeeded is stored as given.
/// </summary>
internal sealed record ApplicationSideActionResult
(
    TargetCode TargetCode,
    string TargetOut
)
{
    /// <summary>
    /// 成功结果
    /// </summary>
    /// <param name="targetOut">若 targetOut 是 null ，则返回 {Code = 0} 。</param>
    internal static ApplicationSideActionResult Succeeded(string? targetOut = null)
        => new(
            TargetCode.kSUCCESS,
            targetOut ?? JsonSerializer.Serialize(new { Code = 0 }));

    /// <summary>
    /// 标记为失败的结果
    /// </summary>
    /// <param name="error">
    /// 若 error 是 null，则返回 {Code = -1}
    /// 否则，返回 { Code = -1, Message = error } </param>
    internal static ApplicationSideActionResult Failed(string? error = null)
        => new(
            TargetCode.kFAIL,
            error is not null
                ? JsonSerializer.Serialize(new { Code = -1, Message = error })
                : JsonSerializer.Serialize(new { Code = -1 })
        );

    /// <summary>
    /// Takes no message, unlike Failed, so the body is always {"Code":-2}.
    /// </summary>
    internal static ApplicationSideActionResult ParameterError()
        => new(TargetCode.kPARAM_EINVAL, JsonSerializer.Serialize(new { Code = -2 }));
}
