/*
 * Turns blank login-success account IDs into null and passes any other value through unchanged.
 */
namespace RenroRix.Services.SmartShare;

/// <summary>Pad 登录成功回调中账号标识的规范化边界。</summary>
internal static class PinnedAccountChangePolicy
{
    internal static string? NormalizeLoginSuccessAccountId(string? accountId) =>
        string.IsNullOrWhiteSpace(accountId) ? null : accountId;
}
