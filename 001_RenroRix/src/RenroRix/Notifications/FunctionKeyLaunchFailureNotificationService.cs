/*
 * Shows one prompt reporting a function-key app launch failure, with a button that opens the
 * function-key settings page and a cancel button whose label counts down once per second. Show
 * moves the work onto the WPF dispatcher; ShowOnUiThread skips the prompt if the previous item is
 * still visible, otherwise shows it and starts the timer. The commands, the OnTimeout and OnClosed
 * callbacks and the timer itself stop the countdown, but only while that item is still the current
 * one.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Logging;
using RenroRix.Startup;
using RenroRix.WebView;

namespace RenroRix.Notifications;

public static class FunctionKeyLaunchFailureNotificationService
{
    /// <summary>
    /// Used both as the notification's own TimeoutSeconds and as the starting value of the cancel
    /// label.
    /// </summary>
    private const int CancelCountdownSeconds = 9;
    private static readonly AppLogger Log = AppLog.For<LogContext>();
    /// <summary>
    /// Serializes ShowOnUiThread so the visibility check and the replacement of the current item
    /// happen together.
    /// </summary>
    private static readonly object SyncRoot = new();

    private static NotificationItem? _currentNotification;
    private static DispatcherTimer? _cancelCountdownTimer;
    private static int _cancelCountdownRemaining;

    internal static void Show(FunctionKeyLaunchFailureType failure, string source)
    {
        RunOnUiThread(() => ShowOnUiThread(failure, source));
    }

    private static void ShowOnUiThread(FunctionKeyLaunchFailureType failure, string source)
    {
        lock (SyncRoot)
        {
            // A stored item that is no longer visible does not block a new prompt.
            if (_currentNotification is not null && NotificationService.Instance.IsVisible(_currentNotification))
            {
                Log.Info($"Function-key launch failure prompt already visible: failure={failure}, source={MaskSource(source)}");
                return;
            }

            // Declared before assignment so the command lambdas can capture the item they belong
            // to.
            NotificationItem? item = null;
            item = new NotificationItem
            {
                Type = NotificationType.Prompt,
                Title = "应用启动异常",
                Content = "检测到您自定义的应用运行异常，无法启动。请检查此应用状态，或重新设置按键",
                Icon = "pack://application:,,,/Assets/AppIcon.ico",
                TimeoutSeconds = CancelCountdownSeconds,
                ShowCloseButton = true,
                LeftButtonText = "重新设置",
                RightButtonText = FormatCancelText(CancelCountdownSeconds),
                LeftButtonCommand = new RelayCommand(async () =>
                {
                    StopCancelCountdown(item);
                    NotificationService.Instance.Close(item);
                    try
                    {
                        // If Application.Current is not App the cast throws, and the catch logs it
                        // with a masked message.
                        var success = await ((App)System.Windows.Application.Current).OpenMainWindowIntentAsync(
                            WebIntent.OpenSettingFunctionKeySelect);
                        Log.Info($"Function-key settings navigation result: success={success}");
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Function-key settings navigation failed: errorType=" + ex.GetType().Name +
                                ", error=" + AppLog.MaskMessage(ex.Message));
                    }
                }),
                RightButtonCommand = new RelayCommand(() =>
                {
                    StopCancelCountdown(item);
                    NotificationService.Instance.Close(item);
                }),
                OnTimeout = () => StopCancelCountdown(item),
                OnClosed = () => StopCancelCountdown(item)
            };

            _currentNotification = item;
            NotificationService.Instance.Show(item);
            StartCancelCountdown(item);

            Log.Warn($"Function-key launch failure prompt shown: failure={failure}, source={MaskSource(source)}");
        }
    }

    private static void StartCancelCountdown(NotificationItem item)
    {
        StopCancelCountdown();
        // From 9, ticks one to eight set the label to 8s down to 1s, and the ninth tick reaches 0
        // and stops the timer, leaving the label at 1s.
        _cancelCountdownRemaining = CancelCountdownSeconds;
        _cancelCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _cancelCountdownTimer.Tick += (_, _) =>
        {
            if (!ReferenceEquals(_currentNotification, item))
            {
                StopCancelCountdown();
                return;
            }

            _cancelCountdownRemaining--;
            if (_cancelCountdownRemaining > 0)
            {
                item.RightButtonText = FormatCancelText(_cancelCountdownRemaining);
            }
            else
            {
                StopCancelCountdown();
            }
        };
        _cancelCountdownTimer.Start();
    }

    private static void StopCancelCountdown(NotificationItem? item = null)
    {
        // Without an item the timer stops unconditionally; with one it stops only if that item is
        // current.
        if (item is not null && !ReferenceEquals(_currentNotification, item))
        {
            return;
        }

        _cancelCountdownTimer?.Stop();
        _cancelCountdownTimer = null;
        _cancelCountdownRemaining = 0;
    }

    private static string FormatCancelText(int seconds)
    {
        return $"取消（{seconds}s）";
    }

    private static void RunOnUiThread(Action action)
    {
        var app = System.Windows.Application.Current;
        if (app is null)
        {
            Log.Warn("Function-key launch failure prompt ignored: application is unavailable");
            return;
        }

        if (app.Dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Off the UI thread the action is queued with BeginInvoke, so Show returns before the
        // prompt appears.
        app.Dispatcher.BeginInvoke(action);
    }

    private static string MaskSource(string source)
    {
        // Only the two known sources are logged verbatim; any other value is logged as "other".
        return source is "startup" or "second-instance" ? source : "other";
    }

    private sealed class LogContext;
}
