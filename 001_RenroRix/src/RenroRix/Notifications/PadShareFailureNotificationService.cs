/*
 * Shows a prompt notification whenever SmartShareService reports a pad share exception.
 * Subscription goes through PadShareFailureNotificationRegistration, so repeated Initialize or
 * Shutdown calls do nothing, and a failed subscribe returns early without logging success. Each
 * event is passed to the dispatcher together with RunOnUiThread and ShowFailure, and blank device
 * IDs are logged and dropped. Unlike the cooperation service, each dispatched event builds a new
 * notification, with no per-device tracking or replacement.
 */
using Application = System.Windows.Application;
using RenroRix.Logging;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

public static class PadShareFailureNotificationService
{
    private static readonly AppLogger Log = AppLog.For<PadShareFailureNotificationLogContext>();
    private static readonly PadShareFailureNotificationRegistration Registration = new();

    public static void Initialize()
    {
        if (!Registration.Initialize(
            () => SmartShareService.Instance.PadShareExceptionOccurred += OnPadShareExceptionOccurred))
        {
            return;
        }

        Log.Info("Pad share failure notification service initialized");
    }

    public static void Shutdown()
    {
        if (!Registration.Shutdown(
            () => SmartShareService.Instance.PadShareExceptionOccurred -= OnPadShareExceptionOccurred))
        {
            return;
        }

        Log.Info("Pad share failure notification service shut down");
    }

    private static void OnPadShareExceptionOccurred(string deviceId, int exceptionCode)
    {
        if (!PadShareFailureNotificationDispatcher.TryDispatch(
            deviceId,
            exceptionCode,
            RunOnUiThread,
            ShowFailure))
        {
            // Reached only for a blank device ID, because TryDispatch returns true even when
            // RunOnUiThread later finds no dispatcher.
            Log.Warn(
                "Pad share failure notification ignored: device ID is empty, " +
                $"exception={exceptionCode}");
            return;
        }
    }

    /// <summary>
    /// Builds the item directly as a Prompt with a 5 second timeout and passes it to Show.
    /// </summary>
    private static void ShowFailure(string deviceId, int exceptionCode)
    {
        var (title, content) = PadShareFailureNotificationPolicy.GetExceptionText(exceptionCode);
        var item = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = title,
            Content = content,
            Icon = "exclamation_mark.svg",
            TimeoutSeconds = 5,
        };

        NotificationService.Instance.Show(item);

        Log.Info(
            "Pad share failure notification shown: " +
            $"device={AppLog.MaskDeviceId(deviceId)}, " +
            $"exception={exceptionCode}");
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread and otherwise queues it with
    /// BeginInvoke. With no dispatcher, the notification is dropped after a warning.
    /// </summary>
    private static void RunOnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            Log.Warn("Pad share failure notification ignored: dispatcher unavailable");
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.BeginInvoke(action);
    }

    private sealed class PadShareFailureNotificationLogContext;
}
