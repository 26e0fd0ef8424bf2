/*
 * Turns pad cooperation failures into prompt notifications, tracking at most one notice per device
 * ID, with IDs compared ignoring case. A Failed state change from SmartShareService shows its
 * notice at once and replaces any existing notice for that device. ShowOperationFailure instead
 * schedules a generic notice 500 ms later, and a Failed state change for the same device cancels
 * it. Both dictionaries are changed inside delegates run through RunOnUiThread. Shutdown
 * unsubscribes, then cancels pending timers and closes notices on the UI thread.
 */
using System.Linq;
using System.Threading;
using System.Windows;
using Application = System.Windows.Application;
using RenroRix.Logging;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

public static class PadCooperationFailureNotificationService
{
    private static readonly AppLogger Log = AppLog.For<PadCooperationFailureNotificationLogContext>();
    private static readonly Dictionary<string, NotificationItem> ActiveNotifications = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one token source per device whose generic notice is still waiting out
    /// GenericFailureDelay. An entry is removed when its timer is cancelled or its notice is shown.
    /// </summary>
    private static readonly Dictionary<string, CancellationTokenSource> PendingGenericFailures = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan GenericFailureDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so repeated Initialize calls subscribe only once.
    /// Shutdown unsubscribes only after a successful Initialize, and the service can then be
    /// initialized again.
    /// </summary>
    private static int _initialized;

    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        SmartShareService.Instance.PadCooperationStateChanged += OnPadCooperationStateChanged;
        Log.Info("Pad cooperation failure notification service initialized");
    }

    public static void Shutdown()
    {
        if (Interlocked.Exchange(ref _initialized, 0) == 0)
        {
            return;
        }

        SmartShareService.Instance.PadCooperationStateChanged -= OnPadCooperationStateChanged;
        // Cleanup is queued to the UI thread. If no application dispatcher exists, it is skipped
        // and pending tokens are left as they are.
        RunOnUiThread(() =>
        {
            CancelPendingGenericFailures();
            CloseActiveNotifications();
        });
        Log.Info("Pad cooperation failure notification service shut down");
    }

    internal static void ShowOperationFailure(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        RunOnUiThread(() => ScheduleGenericFailure(deviceId));
    }

    private static void OnPadCooperationStateChanged(PadCooperationStateChange change)
    {
        if (change.State != PadCooperationRuntimeState.Failed || string.IsNullOrWhiteSpace(change.DeviceId))
        {
            return;
        }

        RunOnUiThread(() =>
        {
            CancelPendingGenericFailure(change.DeviceId);
            ShowFailure(change, replaceExisting: true);
        });
    }

    private static void ScheduleGenericFailure(string deviceId)
    {
        // Restarts the delay, so a second call within 500 ms cancels the first timer and a burst
        // of calls yields one generic notice.
        CancelPendingGenericFailure(deviceId);
        var cancellation = new CancellationTokenSource();
        PendingGenericFailures[deviceId] = cancellation;
        _ = ShowGenericFailureAfterDelayAsync(deviceId, cancellation);
    }

    private static async Task ShowGenericFailureAfterDelayAsync(
        string deviceId,
        CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(GenericFailureDelay, cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled tokens are disposed here because CancelPendingGenericFailure and
            // CancelPendingGenericFailures only cancel them.
            cancellation.Dispose();
            return;
        }

        var dispatched = false;
        try
        {
            dispatched = RunOnUiThread(() =>
            {
                try
                {
                    // Shows nothing unless the entry still exists and is this same token source.
                    // If the timer was replaced or cleared in the meantime, this stale run does
                    // nothing.
                    if (!PendingGenericFailures.Remove(deviceId, out var current) ||
                        !ReferenceEquals(current, cancellation))
                    {
                        return;
                    }

                    // Passing replaceExisting false keeps any notice already visible for the
                    // device, so a generic failure does not hide a specific one.
                    ShowFailure(
                        new PadCooperationStateChange(
                            deviceId,
                            PadCooperationRuntimeState.Failed,
                            PadCooperationProjectStatus.OneMonitor,
                            true,
                            -1,
                            PadExtendPosition.Unknown),
                        replaceExisting: false);
                }
                finally
                {
                    cancellation.Dispose();
                }
            });
        }
        finally
        {
            // If no dispatcher was found, the delegate never runs and its finally block cannot
            // dispose the token, so it is disposed here.
            if (!dispatched)
            {
                cancellation.Dispose();
            }
        }
    }

    private static void ShowFailure(
        PadCooperationStateChange change,
        bool replaceExisting = false)
    {
        if (ActiveNotifications.TryGetValue(change.DeviceId, out var existing))
        {
            // A visible notice is kept unless the caller asks to replace it. A notice that is no
            // longer visible is closed and dropped either way.
            if (NotificationService.Instance.IsVisible(existing) && !replaceExisting)
            {
                return;
            }

            NotificationService.Instance.Close(existing);
            ActiveNotifications.Remove(change.DeviceId);
        }

        var presentation = PadCooperationFailureNotificationPolicy.GetPresentation(
            change.ExceptionCode);
        // Declared before assignment so the OnClosed closure compares against this exact item.
        NotificationItem? notification = null;
        notification = NotificationService.Instance.ShowPrompt(
            presentation.Title,
            presentation.Content,
            timeoutSeconds: 5,
            iconPath: "exclamation_mark.svg");
        notification.OnClosed = () =>
        {
            // Removes only its own entry, so closing an older, already replaced notice leaves the
            // newer one tracked.
            if (ActiveNotifications.TryGetValue(change.DeviceId, out var current) &&
                ReferenceEquals(current, notification))
            {
                ActiveNotifications.Remove(change.DeviceId);
            }
        };
        ActiveNotifications[change.DeviceId] = notification;

        Log.Info(
            "Pad cooperation failure notification shown: " +
            $"device={AppLog.MaskDeviceId(change.DeviceId)}, " +
            $"projectStatus={change.ProjectStatus}, " +
            $"exception={change.ExceptionCode}");
    }

    private static void CloseActiveNotifications()
    {
        // Copied to an array first because OnClosed may remove entries while notices are being
        // closed.
        foreach (var notification in ActiveNotifications.Values.ToArray())
        {
            NotificationService.Instance.Close(notification);
        }

        ActiveNotifications.Clear();
    }

    private static void CancelPendingGenericFailure(string deviceId)
    {
        if (!PendingGenericFailures.Remove(deviceId, out var cancellation))
        {
            return;
        }

        cancellation.Cancel();
    }

    private static void CancelPendingGenericFailures()
    {
        foreach (var cancellation in PendingGenericFailures.Values)
        {
            cancellation.Cancel();
        }

        PendingGenericFailures.Clear();
    }

    private static bool RunOnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            Log.Warn("Pad cooperation failure notification ignored: dispatcher unavailable");
            return false;
        }

        // Runs the action inline on the UI thread; otherwise it is queued with BeginInvoke and
        // true is returned before it has run.
        if (dispatcher.CheckAccess())
        {
            action();
            return true;
        }

        _ = dispatcher.BeginInvoke(action);
        return true;
    }

    private sealed class PadCooperationFailureNotificationLogContext;
}
