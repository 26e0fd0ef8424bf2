/*
 * Interface for checking privacy acceptance and showing a cancellable authorization prompt.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenroRix.Services;

internal interface IMiServicePrivacyService
{
    bool IsAccepted();

    Task<bool> ShowAuthorizationAsync(CancellationToken cancellationToken = default);
}
