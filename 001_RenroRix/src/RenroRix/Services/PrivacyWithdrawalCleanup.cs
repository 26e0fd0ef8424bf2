using RenroRix.Services.SmartShare;

namespace RenroRix.Services;

/// <summary>
/// What a privacy withdrawal stops: the SmartShare host, behind its privacy barrier (lifted again by
/// SetPrivacyAllowed when the user cancels the withdrawal).
/// </summary>
internal sealed class PrivacyWithdrawalCleanup : IPrivacyWithdrawalCleanup
{
    public Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        return SmartShareService.Instance.StopForPrivacyWithdrawalAsync(cancellationToken);
    }
}
