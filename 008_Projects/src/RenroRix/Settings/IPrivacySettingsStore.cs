/*
 * Synchronous acceptance and business checks, plus asynchronous refresh, acceptance setting and
 * withdrawal checks.
 */
namespace RenroRix.Settings;

public interface IPrivacySettingsStore
{
    bool IsCurrentVersionAccepted();

    bool IsBusinessAllowed();

    System.Threading.Tasks.Task<bool> RefreshAsync();

    System.Threading.Tasks.Task<bool> SetAcceptedAsync(bool accepted);

    System.Threading.Tasks.Task<bool> CanWithdrawAsync();
}
