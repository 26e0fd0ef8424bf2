/*
 * Runs a one-time startup check for a non-original battery and shows a single popup when a
 * response says so. RunOnceAsync caches one task, which first awaits the caller's registration
 * step and then calls the caller's check up to a set number of times, one second apart.
 * HandlePopup takes a response, moves itself onto the WPF dispatcher, reads the response with
 * ShouldShow and, under a lock, shows at most one notification per process. ClearCurrent drops the
 * tracked item once it closes.
 */
using System;
using System.Text.Json;

using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RenroRix.Resources;

namespace RenroRix.Notifications;

public static class BatteryNotOriginalNotificationService
{
    private static readonly AppLogger Log = AppLog.For<BatteryNotOriginalNotificationLogContext>();
    private static readonly TimeSpan StartupCheckRetryDelay = TimeSpan.FromSeconds(1);
    private static readonly object StartupCheckSync = new();
    private static readonly object NotificationSync = new();
    private static NotificationItem? _currentNotification;
    private static Task<bool>? _startupCheckTask;
    /// <summary>
    /// Read on every loop pass in RunAsync, so a value written by a later RunOnceAsync call also
    /// bounds a run that is already in progress.
    /// </summary>
    private static int _maxAttempts = 3;
    /// <summary>
    /// Set when a popup is shown and never reset here, which limits the popup to one per process
    /// lifetime.
    /// </summary>
    private static bool _hasShownNotification;

    public static Task<bool> RunOnceAsync(
        Func<CancellationToken, Task> waitForCallbackRegistration,
        Func<CancellationToken, Task<bool>> requestStartupCheck,
        CancellationToken cancellationToken,
        int maxAttempts = 3)
    {
        // Zero or a negative value would make RunAsync skip every check and return false, so it is
        // rejected up front.
        if (maxAttempts < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        }

        lock (StartupCheckSync)
        {
            _maxAttempts = maxAttempts;
            // The first call starts RunAsync. Later calls return that same task whether it is
            // running, completed, faulted or canceled, and their delegates and token are not used.
            return _startupCheckTask ?? (_startupCheckTask =
                RunAsync(waitForCallbackRegistration, requestStartupCheck, cancellationToken));
        }
    }

    public static void HandlePopup(string? response)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            Log.Warn("Battery not original notification ignored: dispatcher unavailable");
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Off the UI thread, this queues the same call on the dispatcher and returns at once.
            // The queued call passes CheckAccess and does the work.
            dispatcher.BeginInvoke(new Action(() => HandlePopup(response)));
            return;
        }

        lock (NotificationSync)
        {
            // Checked before parsing, so every response after the first popup, positive or not, is
            // only logged.
            if (_hasShownNotification)
            {
                Log.Debug("Battery not original notification skipped: already shown, response=" + response);
                return;
            }

            if (!ShouldShow(response))
            {
                Log.Debug("Battery not original notification skipped: response=" + response);
                return;
            }

            if (_currentNotification != null)
            {
                NotificationService.Instance.Close(_currentNotification);
            }

            var item = new NotificationItem
            {
                Type = NotificationType.BatteryNotOriginal,
                Title = Strings.ResourceManager.GetString("BatteryNotOriginalNotification_Title", Strings.Culture)
                        ?? "检测到非原厂电池",
                Content = Strings.ResourceManager.GetString("BatteryNotOriginalNotification_Content",
                              Strings.Culture)
                          ?? "检测到非原厂电池，为保证设备稳定性，已为您调整充电速度。",
                Icon = System.IO.Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "notifications",
                    "battery_not_original.png"),
                TimeoutSeconds = null,
                PopupWidth = 328,
                PopupHeight = 94
            };
            // The closure captures this item and ClearCurrent compares by reference, so closing an
            // older popup cannot clear a newer one.
            item.OnClosed = () => ClearCurrent(item);
            _currentNotification = item;
            _hasShownNotification = true;
            NotificationService.Instance.Show(item);

            Log.Info("Battery not original notification shown");
        }
    }

    private static async Task<bool> RunAsync(
        Func<CancellationToken, Task> waitForCallbackRegistration,
        Func<CancellationToken, Task<bool>> requestStartupCheck,
        CancellationToken cancellationToken)
    {
        // No check is requested until this step completes. An exception or cancellation here ends
        // the task without any check.
        await waitForCallbackRegistration(cancellationToken).ConfigureAwait(false);

        var attempt = 1;
        // Example with a limit of 3: check, wait one second, check, wait one second, check, then
        // return false. That is three checks and two delays.
        while (attempt <= _maxAttempts)
        {
            if (await requestStartupCheck(cancellationToken).ConfigureAwait(false))
            {
                return true;
            }

            if (attempt < _maxAttempts)
            {
                await Task.Delay(StartupCheckRetryDelay, cancellationToken).ConfigureAwait(false);
            }

            attempt++;
        }

        return false;
    }

    private static bool ShouldShow(string? response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return false;
        }

        // Bare true or false text in any casing is handled before JSON parsing, because forms such
        // as True are not valid JSON.
        if (string.Equals(response, bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(response, bool.FalseString, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(response);
            var root = document.RootElement;
            // Accepted shapes are JSON true, a string that bool.TryParse reads as true, or an
            // object whose data property is either of these. For example, {"data":"true"} shows
            // the popup, while {"data":1} or an object without data does not.
            return root.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => bool.TryParse(root.GetString(), out var value) && value,
                JsonValueKind.Object when root.TryGetProperty("data", out var data) => data.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => bool.TryParse(data.GetString(), out var value) && value,
                    _ => false
                },
                _ => false
            };
        }
        catch (JsonException)
        {
            // Malformed JSON, such as plain text, counts as a negative answer rather than an
            // error.
            return false;
        }
    }

    private static void ClearCurrent(NotificationItem item)
    {
        if (ReferenceEquals(_currentNotification, item))
        {
            _currentNotification = null;
        }
    }

    private sealed class BatteryNotOriginalNotificationLogContext
    {
    }
}
