/*
 * Shows a single first-power-save notification whose cancel button counts down once per second,
 * and on timeout, cancel, confirm or close may call PerformanceModeService.SetModeAsync to switch
 * or restore the mode. Requests enter through RequestPrompt (which can ask the service whether
 * this is the first power save), HandleSdkFirstPopup and HandleModeChanged; most entry points
 * re-post themselves onto the WPF dispatcher before touching the static state. Three guards
 * coordinate that state: _currentNotification blocks a second prompt, _modeActionInProgress blocks
 * prompts and repeated actions while a mode switch runs, and _promptRequestVersion lets a close
 * invalidate an in-flight async lookup. ClearCurrent, attached as the item's OnClosed callback,
 * resets the per-prompt state.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Logging;
using RenroRix.Resources;
using RenroRix.WebView;

namespace RenroRix.Notifications;

/// <summary>
/// 首次进入续航模式成功时弹窗通知（不阻断模式切换），提供“关闭”。
/// </summary>
public static class FirstPowerSaveNotificationService
{
    /// <summary>
    /// Logger category is the private marker class at the bottom of this class.
    /// </summary>
    private static readonly AppLogger Log = AppLog.For<FirstPowerSaveNotificationLogContext>();
    /// <summary>
    /// The prompt on screen; non-null blocks RequestPrompt and ShowPrompt, and the countdown tick
    /// compares against it by reference.
    /// </summary>
    private static NotificationItem? _currentNotification;
    /// <summary>
    /// At most one timer is kept; StartCountdown stops the previous one first.
    /// </summary>
    private static DispatcherTimer? _countdownTimer;
    /// <summary>
    /// Kept so the StateChanged handler can be detached when Application.MainWindow becomes a
    /// different window.
    /// </summary>
    private static Window? _observedMainWindow;
    private static int _remainingSeconds;
    /// <summary>
    /// 0/1 flag set atomically by ExecuteModeAction or ExitPowerSaveForHardwareCycle and reset in
    /// the finally of the mode-switch task; while 1, no prompt is shown and SDK prompts are
    /// deferred.
    /// </summary>
    private static int _modeActionInProgress;
    /// <summary>
    /// 0/1 flag that drops RequestPrompt calls made while an earlier request's async lookup is
    /// still running.
    /// </summary>
    private static int _promptRequestInProgress;
    /// <summary>
    /// Bumped by every request and every close. An async lookup acts only if the version it
    /// captured still matches; e.g. the lookup captures 3, CloseInternal bumps to 4, and the lookup
    /// then finds 3 ≠ 4 and shows nothing.
    /// </summary>
    private static int _promptRequestVersion;
    /// <summary>
    /// Mode before a pending change, fed to the protocol's GetCancelMode and GetTimeoutMode to
    /// choose what to restore; null for other prompt sources.
    /// </summary>
    private static PerformanceModeValue? _pendingModeChangePreviousMode;
    private static FirstPowerSavePromptSource? _currentPromptSource;
    /// <summary>
    /// Set when an SDK prompt arrives during a mode switch; consumed by the next HandleModeChanged.
    /// </summary>
    private static bool _sdkPromptPending;

    internal static void RequestPrompt(
        FirstPowerSavePromptSource source,
        PerformanceModeValue? previousMode = null,
        bool? isFirstPowerSave = null)
    {
        // Application.Current can be null, e.g. during shutdown; the request is then dropped and
        // nothing is queued.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            Log.Warn("First power save notification ignored: dispatcher unavailable");
            return;
        }

        // Re-posts the call with the same arguments, so the checks and field writes below run only
        // on the UI thread.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => RequestPrompt(source, previousMode, isFirstPowerSave)));
            return;
        }

        if (_currentNotification is not null || Volatile.Read(ref _modeActionInProgress) != 0)
        {
            return;
        }

        // A request arriving while another is in flight is discarded, including its source and
        // previousMode.
        if (Interlocked.Exchange(ref _promptRequestInProgress, 1) != 0)
        {
            Log.Debug($"First power save prompt request coalesced: source={source}");
            return;
        }

        _pendingModeChangePreviousMode = source == FirstPowerSavePromptSource.PendingModeChange ? previousMode : null;
        // Captured for the async path so a later close or newer request can invalidate it.
        var requestVersion = ++_promptRequestVersion;
        // When the caller already knows the answer, the service is not queried: true shows the
        // prompt at once, false drops the stored previous mode, and the in-progress flag is
        // released immediately either way.
        if (isFirstPowerSave is not null)
        {
            if (isFirstPowerSave.Value)
            {
                ShowPrompt(source);
            }
            else
            {
                _pendingModeChangePreviousMode = null;
            }

            Volatile.Write(ref _promptRequestInProgress, 0);
            return;
        }

        // Fire-and-forget; RequestPromptIfFirstAsync releases the in-progress flag itself in its
        // finally.
        _ = RequestPromptIfFirstAsync(source, requestVersion);
    }

    internal static async Task RequestPromptForPendingModeChangeAsync()
    {
        try
        {
            // Reads the current mode first so cancel or timeout has a mode to restore, then
            // requests with isFirstPowerSave: true, which skips the service lookup.
            var currentMode = await PerformanceModeService.Instance.GetCurrentModeAsync();
            RequestPrompt(FirstPowerSavePromptSource.PendingModeChange, currentMode, isFirstPowerSave: true);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "First power save home prompt request failed");
        }
    }

    internal static void HandleSdkFirstPopup(string response)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            Log.Warn("First power save SDK callback ignored: dispatcher unavailable");
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => HandleSdkFirstPopup(response)));
            return;
        }

        // A callback arriving while a prompt is already shown is treated as a repeat: the prompt
        // closes and the mode switches out of power save.
        if (_currentNotification is not null)
        {
            ExitPowerSaveForHardwareCycle();
            return;
        }

        if (!FirstPowerSaveNotificationProtocol.IsSdkPowerSavePrompt(response))
        {
            Log.Debug($"First power save notification skipped: promptState={response}");
            return;
        }

        // Deferred rather than dropped; HandleModeChanged shows it once the new mode is reported,
        // if the protocol accepts that mode.
        if (Volatile.Read(ref _modeActionInProgress) != 0)
        {
            _sdkPromptPending = true;
            return;
        }

        _sdkPromptPending = false;
        ShowPrompt(FirstPowerSavePromptSource.ModeAlreadyChanged);
    }

    public static void HandleModeChanged(PerformanceModeValue mode)
    {
        // Unlike the other entry points this one does not marshal to the dispatcher. A deferred
        // SDK prompt is consumed here; if shown, the method returns without the close check below.
        if (_sdkPromptPending)
        {
            _sdkPromptPending = false;
            if (FirstPowerSaveNotificationProtocol.ShouldShowForCurrentMode(mode))
            {
                ShowPrompt(FirstPowerSavePromptSource.ModeAlreadyChanged);
                return;
            }
            else
            {
                Log.Debug($"First power save notification skipped: targetMode={mode}");
            }
        }

        // Any mode other than LongBatteryLife closes the prompt without restoring a mode.
        if (mode != PerformanceModeValue.LongBatteryLife)
        {
            Close();
        }
    }

    internal static void HandleSdkCloseFirstPopup()
    {
        // Prompts from a pending mode change ignore SDK close requests and end only through their
        // own buttons, close button or timeout.
        if (_currentPromptSource == FirstPowerSavePromptSource.PendingModeChange)
        {
            Log.Debug("First power save SDK close ignored while prompt is pending");
            return;
        }

        Close();
    }

    private static async void OpenBatteryManagementAsync(NotificationItem item)
    {
        // The notification is closed before navigation starts; a false result or an exception from
        // OpenMainWindowIntentAsync is only logged.
        NotificationService.Instance.Close(item);

        try
        {
            if (System.Windows.Application.Current is not App app ||
                !await app.OpenMainWindowIntentAsync(WebIntent.OpenBatteryManagement))
            {
                Log.Warn("Open battery management page from first power save notification failed");
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Open battery management page from first power save notification failed");
        }
    }

    public static void Close()
    {
        CloseInternal(false);
    }

    /// <summary>
    /// Same as Close, except the mode chosen by GetTimeoutMode from the stored previous mode is set
    /// afterwards.
    /// </summary>
    internal static void CloseAndRestorePendingMode()
    {
        CloseInternal(true);
    }

    internal static void CloseWithoutRestore()
    {
        CloseInternal(false);
    }

    private static void CloseInternal(bool restorePendingMode)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Uses synchronous Invoke, so a caller off the UI thread waits until the close has
            // run.
            dispatcher.Invoke(() => CloseInternal(restorePendingMode));
            return;
        }

        // Invalidates any running async lookup and releases the request flag so new requests are
        // accepted again.
        _promptRequestVersion++;
        Volatile.Write(ref _promptRequestInProgress, 0);
        // Computed before the previous mode is cleared below, which would otherwise leave nothing
        // to restore.
        var modeToRestore = restorePendingMode
            ? FirstPowerSaveNotificationProtocol.GetTimeoutMode(_pendingModeChangePreviousMode)
            : default(PerformanceModeValue?);
        var item = _currentNotification;
        if (item is not null)
        {
            NotificationService.Instance.Close(item);
        }

        _pendingModeChangePreviousMode = null;
        // This restore does not set _modeActionInProgress, though SetModeAsync still writes 0 to
        // it when done.
        if (modeToRestore is { } mode)
        {
            StartModeAction(mode, "close");
        }
    }

    private static async Task RequestPromptIfFirstAsync(FirstPowerSavePromptSource source, int requestVersion)
    {
        try
        {
            // Fills in the mode to restore when the caller passed none.
            if (source == FirstPowerSavePromptSource.PendingModeChange &&
                _pendingModeChangePreviousMode is null)
            {
                // Started on the UI thread without ConfigureAwait(false), so each continuation
                // returns to the dispatcher and ShowPrompt runs there.
                _pendingModeChangePreviousMode = await PerformanceModeService.Instance.GetCurrentModeAsync();
            }

            var isFirst = await PerformanceModeService.Instance.GetFirstPowerSaveAsync();
            // A null result (unknown) is handled like false.
            if (isFirst != true)
            {
                // Shared state is cleared only if no newer request or close happened during the
                // awaits.
                if (requestVersion == Volatile.Read(ref _promptRequestVersion))
                {
                    _pendingModeChangePreviousMode = null;
                }

                Log.Info($"First power save notification skipped: isFirst={isFirst?.ToString() ?? "unknown"}");
                return;
            }

            if (requestVersion == Volatile.Read(ref _promptRequestVersion))
            {
                ShowPrompt(source);
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "First power save notification request failed");
            _pendingModeChangePreviousMode = null;
        }
        finally
        {
            // Only the latest request releases the flag; a close that bumped the version has
            // already released it.
            if (requestVersion == Volatile.Read(ref _promptRequestVersion))
            {
                Volatile.Write(ref _promptRequestInProgress, 0);
            }
        }
    }

    private static void ShowPrompt(FirstPowerSavePromptSource source)
    {
        // Rechecked here because ShowPrompt is reached from several paths besides RequestPrompt.
        if (_currentNotification is not null || Volatile.Read(ref _modeActionInProgress) != 0)
        {
            return;
        }

        _currentPromptSource = source;
        // Watches the main window so that restoring or maximizing it closes the prompt.
        ObserveMainWindow(System.Windows.Application.Current?.MainWindow);

        // TimeoutSeconds is null, so expiry is handled by the local countdown, which also honours
        // PauseOnHover.
        var item = new NotificationItem
        {
            Type = NotificationType.FirstPowerSave,
            Title = Strings.FirstPowerSaveNotification_Title,
            Content = Strings.FirstPowerSaveNotification_Content,
            Icon = System.IO.Path.Combine(System.AppContext.BaseDirectory, "ControlCenter", "Assets", "driver", "battery.svg"),
            RightButtonText = Strings.FirstPowerSaveNotification_ConfirmOpen,
            PopupHeight = 160,
            TimeoutSeconds = null,
            PauseOnHover = true,
            ShowCloseButton = true
        };

        item.OpenPageCommand = new RelayCommand(() =>
        {
            OpenBatteryManagementAsync(item);
        });
        item.LeftButtonCommand = new RelayCommand(() =>
        {
            // The cancel mode is computed at click time from this prompt's source and the stored
            // previous mode.
            ExecuteModeAction(item, FirstPowerSaveNotificationProtocol.GetCancelMode(source, _pendingModeChangePreviousMode), "cancel");
        });
        item.RightButtonCommand = new RelayCommand(() =>
        {
            ExecuteConfirmAction(item);
        });
        // The close button restores the previous mode only for PendingModeChange prompts.
        item.CloseCommand = new RelayCommand(() =>
        {
            if (source == FirstPowerSavePromptSource.PendingModeChange)
            {
                CloseAndRestorePendingMode();
            }
            else
            {
                CloseWithoutRestore();
            }
        });
        // ClearCurrent checks identity, so a late close of an old item cannot wipe a newer prompt.
        item.OnClosed = () => ClearCurrent(item);

        _remainingSeconds = FirstPowerSaveNotificationProtocol.InitialCountdownSeconds;
        UpdateCancelText(item);
        // The timer starts before _currentNotification is assigned; its first tick comes a second
        // later, when the reference already matches.
        StartCountdown(item);
        _currentNotification = item;
        NotificationService.Instance.Show(item);
        Log.Info($"First power save notification shown: source={source}");
    }

    private static void StartCountdown(NotificationItem item)
    {
        StopCountdown();
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        timer.Tick += (_, _) =>
        {
            // The tick stops its own timer once a different prompt, or none, is current.
            if (!ReferenceEquals(_currentNotification, item))
            {
                timer.Stop();
                return;
            }

            // Hovering freezes the countdown without changing the button text.
            if (item.PauseOnHover && item.IsHovering)
            {
                return;
            }

            // If the initial count were 5, ticks one to four would show 4 to 1 and the fifth
            // unhovered tick reaches 0 and acts.
            _remainingSeconds--;
            if (_remainingSeconds <= 0)
            {
                var modeToRestore = FirstPowerSaveNotificationProtocol.GetTimeoutMode(_pendingModeChangePreviousMode);
                Log.Info($"First power save notification timed out: modeAction={modeToRestore?.ToString() ?? "none"}");
                // With a mode to restore, the item closes and the mode switches; otherwise it just
                // closes.
                if (modeToRestore is { } mode)
                {
                    ExecuteModeAction(item, mode, "timeout");
                }
                else
                {
                    NotificationService.Instance.Close(item);
                }

                return;
            }

            UpdateCancelText(item);
        };

        _countdownTimer = timer;
        timer.Start();
    }

    private static void UpdateCancelText(NotificationItem item)
    {
        // Formats the localized cancel label with the remaining seconds in the current culture.
        item.LeftButtonText = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.FirstPowerSaveNotification_CancelCountdown,
            _remainingSeconds);
    }

    private static void ExecuteConfirmAction(NotificationItem item)
    {
        ExecuteModeAction(item, FirstPowerSaveNotificationProtocol.GetConfirmMode(), "confirm");
    }

    private static void ExecuteModeAction(NotificationItem item, PerformanceModeValue mode, string action)
    {
        // Atomic claim, so a second click or a timeout during a running switch is ignored;
        // SetModeAsync's finally releases it.
        if (Interlocked.Exchange(ref _modeActionInProgress, 1) != 0)
        {
            return;
        }

        NotificationService.Instance.Close(item);
        StartModeAction(mode, action);
    }

    private static void ExitPowerSaveForHardwareCycle()
    {
        // The flag is claimed before Close so that the close and the async switch run as one
        // action.
        if (Interlocked.Exchange(ref _modeActionInProgress, 1) != 0)
        {
            Log.Debug("First power save repeated SDK callback ignored: mode action in progress");
            return;
        }

        Close();
        _ = ExitPowerSaveForHardwareCycleAsync();
    }

    private static async Task ExitPowerSaveForHardwareCycleAsync()
    {
        try
        {
            // ConfigureAwait(false) moves the continuation off the UI thread; after this point
            // only the service, logging and the flag are touched.
            var modernModesSupported = await PerformanceModeService.Instance.GetModernModesSupportAsync().ConfigureAwait(false);
            // The exit mode depends on the current model and on modern-mode support, with an
            // unknown (null) answer treated as unsupported.
            var targetMode = PerformanceModeMapping.GetPowerSaveExitMode(
                PerformanceModeModelProvider.CurrentModel,
                modernModesSupported == true);
            var result = await PerformanceModeService.Instance.SetModeAsync(targetMode).ConfigureAwait(false);
            if (result.Succeeded)
            {
                Log.Info($"First power save repeated SDK callback switched mode: mode={targetMode}");
            }
            else
            {
                Log.Warn($"First power save repeated SDK callback failed to switch mode: " +
                         $"mode={targetMode}, failure={result.Failure}");
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "First power save repeated SDK callback failed");
        }
        finally
        {
            Volatile.Write(ref _modeActionInProgress, 0);
        }
    }

    private static void StartModeAction(PerformanceModeValue mode, string action)
    {
        Log.Info($"First power save notification action requested: action={action}, mode={mode}");
        _ = SetModeAsync(mode, action);
    }

    private static async Task SetModeAsync(PerformanceModeValue mode, string action)
    {
        try
        {
            var result = await PerformanceModeService.Instance.SetModeAsync(mode).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                Log.Warn($"First power save notification action failed: action={action}, " +
                         $"mode={mode}, failure={result.Failure}");
            }
        }
        finally
        {
            // Always releases the flag, even when SetModeAsync fails or throws.
            Volatile.Write(ref _modeActionInProgress, 0);
        }
    }

    private static void ObserveMainWindow(Window? mainWindow)
    {
        // Only swaps subscriptions when a different window is passed; passing null detaches from
        // the old window.
        if (ReferenceEquals(_observedMainWindow, mainWindow))
        {
            return;
        }

        if (_observedMainWindow is not null)
        {
            _observedMainWindow.StateChanged -= OnMainWindowStateChanged;
        }

        _observedMainWindow = mainWindow;
        if (_observedMainWindow is not null)
        {
            _observedMainWindow.StateChanged += OnMainWindowStateChanged;
        }
    }

    private static void OnMainWindowStateChanged(object? sender, EventArgs e)
    {
        // Minimizing keeps the prompt; any other state change closes it without restoring a mode.
        if (sender is Window { WindowState: WindowState.Minimized })
        {
            return;
        }

        Close();
    }

    private static void ClearCurrent(NotificationItem item)
    {
        // Ignores callbacks from items that are no longer current.
        if (!ReferenceEquals(_currentNotification, item))
        {
            return;
        }

        StopCountdown();
        _currentNotification = null;
        _currentPromptSource = null;
        _pendingModeChangePreviousMode = null;
    }

    private static void StopCountdown()
    {
        _countdownTimer?.Stop();
        _countdownTimer = null;
    }

    /// <summary>
    /// Marker type that only names the logger category.
    /// </summary>
    private sealed class FirstPowerSaveNotificationLogContext;
}
