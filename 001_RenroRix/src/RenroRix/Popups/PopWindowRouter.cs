/*
 * Routes popup requests by PopupType to one registered handler per type, through a single lazily
 * created shared instance. Handle finds the handler and runs its Show on the WPF UI thread. It
 * calls Show directly when already on that thread, otherwise it queues the call, and drops it if
 * there is no dispatcher or it is shutting down. Exceptions from Show and Close are logged, not
 * rethrown. A type must be registered before Handle can show it. SetReminderEnabled works only
 * when the registered handler also implements IReminderPopupHandler.
 */
using RenroRix.Logging;
using RenroRix.Popups.ViewModels;
using RenroRix.Popups.Views;

namespace RenroRix.Popups;

public sealed class PopWindowRouter
{
    private static readonly Lazy<PopWindowRouter> _instance = new(() => new PopWindowRouter());
    private static readonly AppLogger _log = AppLog.For<PopWindowRouter>();
    public static PopWindowRouter Instance => _instance.Value;

    private readonly Dictionary<PopupType, IPopupHandler> _handlers = new();

    private PopWindowRouter() { }

    public void Register(IPopupHandler handler)
    {
        // The indexer overwrites any handler already registered for the same Type instead of
        // throwing as Add would, so the last registration wins.
        _handlers[handler.Type] = handler;
        _log.Debug("PopupHandler registered: {Type}", handler.Type);
    }

    public void RegisterAll(params IPopupHandler[] handlers)
    {
        foreach (var h in handlers) Register(h);
    }

    public void Handle(PopupType type, System.Text.Json.JsonElement? data = null)
    {
        if (!_handlers.TryGetValue(type, out var handler))
        {
            _log.Warn("No handler registered for popup type: {Type}", type);
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // This is false both when no Application exists (null dispatcher) and when called off the
        // UI thread, so those cases go to the else branch.
        if (dispatcher?.CheckAccess() ?? false)
        {
            ShowHandler(handler, type, data);
        }
        else
        {
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                _log.Warn("Popup request ignored because UI dispatcher is unavailable: {Type}", type);
                return;
            }

            // BeginInvoke returns at once, so the caller never waits for Show. Any exception is
            // caught later, inside ShowHandler on the UI thread.
            dispatcher.BeginInvoke(() =>
            {
                ShowHandler(handler, type, data);
            });
        }
    }

    private void ShowHandler(IPopupHandler handler, PopupType type, System.Text.Json.JsonElement? data)
    {
        try
        {
            handler.Show(data);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "PopupHandler.Show failed: {Type}", type);
        }
    }

    internal bool SetReminderEnabled(PopupType type, bool enabled)
    {
        // False covers two cases: no handler for the type, or a handler that does not implement
        // IReminderPopupHandler.
        if (!_handlers.TryGetValue(type, out var handler) || handler is not IReminderPopupHandler reminderHandler)
        {
            _log.Warn("No reminder handler registered for popup type: {Type}", type);
            return false;
        }

        reminderHandler.SetReminderEnabled(enabled);
        return true;
    }

    public void Close(PopupType type)
    {
        if (_handlers.TryGetValue(type, out var handler))
        {
            try { handler.Close(); } catch (Exception ex) { _log.Error(ex, "PopupHandler.Close failed: {Type}", type); }
        }
    }

    public void CloseAll()
    {
        foreach (var handler in _handlers.Values)
        {
            // Each Close is wrapped separately, so one failing handler does not stop the others
            // from closing.
            try { handler.Close(); } catch (Exception ex) { _log.Error(ex, "PopupHandler.Close failed: {Type}", handler.Type); }
        }
    }
}
