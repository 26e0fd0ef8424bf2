/*
 * Tracks whether a subscription is active with an atomic flag, so repeated or concurrent
 * Initialize calls run subscribe once. If subscribe throws, the flag is reset and the error is
 * logged, so a later Initialize can retry. Shutdown runs unsubscribe only when the flag was set.
 */
using RenroRix.Logging;

namespace RenroRix.Notifications;

internal sealed class PadShareFailureNotificationRegistration
{
    private int _initialized;

    internal bool Initialize(Action subscribe)
    {
        ArgumentNullException.ThrowIfNull(subscribe);
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return false;
        }

        try
        {
            subscribe();
            return true;
        }
        catch (Exception exception)
        {
            Interlocked.Exchange(ref _initialized, 0);
            AppLog.Error("Pad share notification subscribe failed, rolled back", exception);
            return false;
        }
    }

    internal bool Shutdown(Action unsubscribe)
    {
        ArgumentNullException.ThrowIfNull(unsubscribe);
        if (Interlocked.Exchange(ref _initialized, 0) == 0)
        {
            return false;
        }

        unsubscribe();
        return true;
    }
}
