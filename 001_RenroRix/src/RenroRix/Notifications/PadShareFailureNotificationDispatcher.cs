/*
 * Validates a pad share failure and hands it to the UI. Null delegates throw, and a blank device
 * ID returns false without dispatching. Otherwise showFailure is passed to dispatchToUi and true
 * is returned.
 */
namespace RenroRix.Notifications;

internal static class PadShareFailureNotificationDispatcher
{
    internal static bool TryDispatch(
        string deviceId,
        int exceptionCode,
        Action<Action> dispatchToUi,
        Action<string, int> showFailure)
    {
        ArgumentNullException.ThrowIfNull(dispatchToUi);
        ArgumentNullException.ThrowIfNull(showFailure);

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        dispatchToUi(() => showFailure(deviceId, exceptionCode));
        return true;
    }
}
