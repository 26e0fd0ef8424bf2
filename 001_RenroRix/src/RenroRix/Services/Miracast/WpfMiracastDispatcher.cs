/*
 * Runs actions on the WPF UI thread, inline when already on it and queued otherwise.
 */
using System.Windows;

namespace RenroRix.Services.Miracast;

internal sealed class WpfMiracastDispatcher : IMiracastDispatcher
{
    public void Post(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no live dispatcher, the action is dropped silently instead of being thrown or
        // queued.
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }
}
