/*
 * Asynchronous privacy operations keyed by app id: check or accept a version, refuse, and test
 * internet availability.
 */
namespace RenroRix.Settings;

public interface IPrivacyAuthorization
{
    System.Threading.Tasks.Task<bool> IsAuthorizedAsync(int appId, string privacyVersion);

    System.Threading.Tasks.Task<bool> AcceptAsync(int appId, string privacyVersion);

    System.Threading.Tasks.Task<bool> RefuseAsync(int appId);

    System.Threading.Tasks.Task<bool> IsInternetAvailableAsync();
}
