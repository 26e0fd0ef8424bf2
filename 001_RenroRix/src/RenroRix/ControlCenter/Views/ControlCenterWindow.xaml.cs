/*
 * Runs the control center as one borderless acrylic panel window per application, created on the
 * UI thread and reused, because closing it only hides it until ForceClose. ShowPanel and
 * ShowSubPanel pick a page for MainFrame and then call ShowAndPosition. ShowAndPosition does not
 * show the window at once: it places the hidden window, and a chain of dispatcher callbacks then
 * sizes, places, shows and activates it. Each of those callbacks is tied to _layoutRequestVersion,
 * so any hide, close or newer request drops the older ones. Deactivation hides the panel, but a
 * deactivation during the show sequence is held back and checked again once the sequence ends. The
 * class also opens the LanviRa window and forces it to the foreground with timed retries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Interop;
using RenroRix.LanviRa.Views;
using RenroRix.Services.SmartShare;
using RenroRix.Services;
using RenroRix.Logging;
using RenroRix.Notifications;
using RenroRix.Resources;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.Views;

public partial class ControlCenterWindow : Window
{
    /// <summary>
    /// Shared by every instance; each message is tagged with this window type.
    /// </summary>
    private static readonly AppLogger _log = AppLog.For<ControlCenterWindow>();
    /// <summary>
    /// The single live window, or null before the first GetInstance and again after OnClosed.
    /// </summary>
    private static volatile ControlCenterWindow? _instance;
    private static readonly object _lock = new();
    /// <summary>
    /// Once set, GetInstance and TryGetExistingInstance return null, so no window is created during
    /// shutdown.
    /// </summary>
    private static volatile bool _appExiting;
    /// <summary>
    /// Set only by ForceClose. It turns OnClosing from hide into a real close and makes every show
    /// path and pending callback return early.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Guards OnSourceInitialized so the hook, corner and acrylic setup run once per window.
    /// </summary>
    private bool _initialized;
    private IntPtr _hwnd;
    private HwndSource? _hwndSource;
    private MainViewPage? _cachedMainPage;
    private SubViewPage? _cachedSubViewPage;
    private DeviceCenterListViewModel? _wiredDeviceCenterListViewModel;
    /// <summary>
    /// Environment.TickCount64 value of the last hide caused by deactivation; 0 means no such hide
    /// has happened yet.
    /// </summary>
    private long _lastDeactivatedHideTick;
    /// <summary>
    /// Every show, DPI change, hide or force close increments this; a queued stabilization callback
    /// runs only while the value it captured is still current.
    /// </summary>
    private long _layoutRequestVersion;
    /// <summary>
    /// True from ShowAndPosition until FinalizeLayoutStabilization actually calls Show, so the
    /// window appears only after final placement.
    /// </summary>
    private bool _showPending;
    /// <summary>
    /// True while the show sequence is still running. Deactivation during this time is recorded,
    /// not acted on.
    /// </summary>
    private bool _showStabilizing;
    /// <summary>
    /// Records a deactivation that came during the show sequence, so the hide check can run once
    /// the sequence ends.
    /// </summary>
    private bool _deactivatedDuringShowStabilization;
    /// <summary>
    /// Number of open modal dialog scopes; OnDeactivated does nothing while it is above zero.
    /// </summary>
    private int _modalDialogDepth;
    private LanviRaWindow? _lanviRaWindow;
    /// <summary>
    /// Owned by the running ActivateLanviRaWindowAsync call, which disposes it; other code only
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _lanviRaActivationCts;
    /// <summary>
    /// Wait before each of the four activation attempts, counted from the end of the previous
    /// attempt, so the attempts come about 0, 80, 300 and 800 ms after the first.
    /// </summary>
    private static readonly TimeSpan[] LanviRaActivationRetryDelays =
    {
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(80),
        TimeSpan.FromMilliseconds(220),
        TimeSpan.FromMilliseconds(500)
    };

    private const int WM_NCCALCSIZE = 0x0083;
    private const int WM_DPICHANGED = 0x02E0;
    private const uint AcrylicColorDark = 0x66808080;
    private const uint AcrylicColorLight = 0x30FFFFFF;

    /// <summary>
    /// True only while a LanviRa window exists and reports an open modal dialog.
    /// </summary>
    internal bool IsLanviRaModalDialogOpen => _lanviRaWindow?.IsModalDialogOpen == true;

    /// <summary>
    /// Private so that callers must go through GetInstance. The four subscriptions made here to
    /// ThemeManager and SmartShareService are removed again in OnClosed.
    /// </summary>
    private ControlCenterWindow()
    {
        ControlCenterDpiDiagnostics.EnsureCurrentThreadPerMonitorV2("constructor");
        InitializeComponent();

        SourceInitialized += OnSourceInitialized;
        Closing += OnClosing;
        Closed += OnClosed;
        PreviewKeyDown += OnPreviewKeyDown;
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;
        SmartShareService.Instance.CameraCombinedPromptShowReceived += OnCameraCombinedPromptShowReceived;
        SmartShareService.Instance.CameraCombinedPromptClosed += OnCameraCombinedPromptClosed;
    }

    /// <summary>
    /// Called once the application starts to exit. It only blocks later lookups and does not close
    /// the window.
    /// </summary>
    public static void SignalAppExiting() => _appExiting = true;

    /// <summary>
    /// Must be called on the application dispatcher thread, because VerifyAccess throws on any
    /// other thread. Creates the window the first time it is needed.
    /// </summary>
    public static ControlCenterWindow? GetInstance()
    {
        if (_appExiting) return null;
        Application.Current.Dispatcher.VerifyAccess();
        if (_instance == null)
        {
            lock (_lock)
            {
                // _appExiting is checked again under the lock, so a SignalAppExiting that arrives
                // while waiting for the lock stops the window from being created.
                if (_appExiting) return null;
                if (_instance == null)
                {
                    _instance = new ControlCenterWindow();
                }
            }
        }
        return _instance;
    }

    /// <summary>
    /// Same thread rule as GetInstance, but it never creates a window and returns null if none
    /// exists.
    /// </summary>
    public static ControlCenterWindow? TryGetExistingInstance()
    {
        if (_appExiting) return null;
        Application.Current.Dispatcher.VerifyAccess();
        return _instance;
    }

    /// <summary>
    /// Callers must dispose the returned scope when their dialog closes. Nested scopes stack: two
    /// open scopes give depth 2, and the panel ignores deactivation until both are disposed.
    /// </summary>
    internal IDisposable EnterModalDialogScope()
    {
        Dispatcher.VerifyAccess();
        _modalDialogDepth++;
        _log.Debug("ControlCenter modal dialog entered: depth={0}", _modalDialogDepth);
        return new ModalDialogScope(this);
    }

    private void ExitModalDialogScope()
    {
        Dispatcher.VerifyAccess();
        // Keeps the depth from going below zero.
        if (_modalDialogDepth > 0)
        {
            _modalDialogDepth--;
        }

        _log.Debug("ControlCenter modal dialog exited: depth={0}", _modalDialogDepth);
    }

    private sealed class ModalDialogScope : IDisposable
    {
        private ControlCenterWindow? _owner;

        internal ModalDialogScope(ControlCenterWindow owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Interlocked.Exchange clears the owner on the first Dispose, so a second Dispose
            // finds null and cannot decrement the depth twice.
            Interlocked.Exchange(ref _owner, null)?.ExitModalDialogScope();
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        // Reads the handle that WPF has just created. ShowAndPosition relies on this field being
        // set here when it forces the handle into existence.
        _hwnd = new WindowInteropHelper(this).Handle;

        _hwndSource = HwndSource.FromHwnd(_hwnd);
        _hwndSource?.AddHook(WndProc);
        // A transparent composition background lets the acrylic effect show through the WPF
        // content.
        if (_hwndSource?.CompositionTarget is { } target)
            target.BackgroundColor = Color.FromArgb(0, 0, 0, 0);

        int cornerPreference = 2; // DWMWCP_ROUND
        // Applies the rounded-corner preference set just above, through DWM.
        NativeMethods.DwmSetWindowAttribute(_hwnd, 33, ref cornerPreference, sizeof(int));

        // Uses the current theme so that the first frame already has the right tint;
        // OnThemeChanged applies later changes.
        ApplyAcrylic(_hwnd, ThemeManager.Instance.IsDark);
        ControlCenterDpiDiagnostics.LogSnapshot(this, _hwnd, "source-initialized");
    }

    /// <summary>
    /// Window message hook. Every message other than the handled WM_NCCALCSIZE passes through
    /// unhandled with a zero result.
    /// </summary>
    private IntPtr WndProc(IntPtr h, int msg, IntPtr wp, IntPtr lp, ref bool handled)
    {
        if (msg == WM_DPICHANGED)
        {
            // WM_DPICHANGED carries the new X DPI in the low word of wParam and the Y DPI in the
            // high word; for example, 0x00900090 gives (144,144).
            long w = wp.ToInt64();
            uint dpiX = (uint)(w & 0xFFFF);
            uint dpiY = (uint)((w >>> 16) & 0xFFFF);
            _log.Info($"ControlCenter WM_DPICHANGED: dpi=({dpiX},{dpiY}), " +
                $"suggestedRect={ControlCenterDpiDiagnostics.DescribeSuggestedRect(lp)}, " +
                $"visible={IsVisible}, showPending={_showPending}, showStabilizing={_showStabilizing}, state={WindowState}");
            // Only the X DPI is passed on. It starts a fresh stabilization that replaces any
            // pending one, including a show still in progress.
            ScheduleLayoutStabilization(dpiX, "wm-dpi-changed");
        }

        // Marking a nonzero-wParam WM_NCCALCSIZE as handled with result 0 makes the whole window
        // rectangle client area, so no standard frame or title bar is drawn.
        if (msg == WM_NCCALCSIZE && wp != IntPtr.Zero)
        {
            handled = true;
            return IntPtr.Zero;
        }
        return IntPtr.Zero;
    }

    public void ShowPanel()
    {
        if (_forceClose) return;

        // The main page is built once and kept, so the view model events below are subscribed only
        // once and not again on every show.
        if (_cachedMainPage == null)
        {
            _cachedMainPage = new MainViewPage();
            // The page shares the window's DataContext, so it works with the same
            // ControlCenterViewModel.
            _cachedMainPage.DataContext = DataContext;
            if (DataContext is ControlCenterViewModel vm)
            {
                vm.HideControlCenterRequested += HidePanel;
                vm.OpenDeviceCenterRequested += () =>
                    ShowSubPanel(PageKey.DeviceCenter, Strings.DeviceCenter_Title);
                vm.DevicePanelDetailRequested += ShowDevicePanelDetail;
                vm.OpenLanviRaRequested += ShowLanviRaWindow;
                vm.OpenNoiseSuppressionRequested += () =>
                    ShowSubPanel(PageKey.NoiseSuppression, Strings.Func_NoiseReduction);
                vm.OpenEyeProtectionRequested += () =>
                    ShowSubPanel(
                        PageKey.EyeProtection,
                        Strings.ResourceManager.GetString("EyeProtection_PageTitle", Strings.Culture) ?? Strings.Func_EyeProtection,
                        vm.EyeProtectionService);
                vm.OpenMiracastDeviceListRequested += () =>
                {
                    AppLog.Info("[CC] OpenMiracastDeviceListRequested → ShowSubPanel");
                    ShowSubPanel(PageKey.DeviceCenter, Strings.Func_CastScreen,
                        DeviceListClusterType.ForMiracast);
                };
                vm.OpenSmartshareDesktopDeviceListRequested += () =>
                {
                    AppLog.Info("[CC] OpenSmartshareDesktopDeviceListRequested → ShowSubPanel");
                    ShowSmartShareDesktopDeviceList();
                };
                vm.OpenHotSpotDeviceListRequested += () =>
                {
                    AppLog.Info("[CC] OpenHotSpotDeviceListRequested → ShowSubPanel");
                    ShowSubPanel(PageKey.DeviceCenter, Strings.Func_HotSpotShare,
                        DeviceListClusterType.ForHotSpot);
                };
                vm.OpenKeyboardMouseShareDeviceListRequested += () =>
                {
                    AppLog.Info("[CC] OpenKeyboardMouseShareDeviceListRequested → ShowSubPanel");
                    ShowSubPanel(PageKey.DeviceCenter, Strings.Func_KeyboardMouseShare,
                        DeviceListClusterType.ForKeyboardMouseShare);
                };
            }
        }
        // Selects the page before the window is shown, so the panel always opens on the main page
        // even if a sub-page was showing last time.
        NavigateMainFrame(_cachedMainPage);

        // These refreshes are not awaited, so the panel shows at once and the state fills in when
        // each refresh finishes.
        if (DataContext is ControlCenterViewModel vmRefresh)
        {
            vmRefresh.RefreshElteriaButtons();
            _ = vmRefresh.RefreshDeviceCenterStatusAsync();
            _ = vmRefresh.RefreshScreenTouchStateAsync();
            _ = vmRefresh.RefreshEyeProtectionStateAsync();
        }

        ShowAndPosition();
        ClipboardGuideNotificationService.TryShow();
    }

    /// <summary>
    /// If the SmartShare desktop device list is already the visible sub-page, it only brings the
    /// panel up instead of navigating to a new root.
    /// </summary>
    internal void ShowSmartShareDesktopDeviceList()
    {
        if (MainFrame.Content is SubViewPage subPage &&
            subPage.SubViewFrame.Content is DeviceCenterListPage currentPage &&
            currentPage.DataContext is DeviceCenterListViewModel currentVm &&
            currentVm.ClusterType == DeviceListClusterType.ForSmartshareDesktop)
        {
            AppLog.Info("[CC] SmartShare desktop device list already open, reusing current page");
            ShowAndPosition();
            return;
        }

        ShowSubPanel(PageKey.DeviceCenter, Strings.Func_SmartShareDesktop,
            DeviceListClusterType.ForSmartshareDesktop);
    }

    /// <summary>
    /// Opens LanviRa with no file preselected.
    /// </summary>
    internal void ShowLanviRaWindow()
    {
        ShowLanviRaWindow((string?)null);
    }

    internal void ShowLanviRaWindow(string? selectedFilePath)
    {
        ShowLanviRaWindow(selectedFilePath, null);
    }

    /// <summary>
    /// A new window gets the file before it is shown. An existing window gets it only if it accepts
    /// it, and is then restored and forced to the front.
    /// </summary>
    internal void ShowLanviRaWindow(string? selectedFilePath, string? deviceId)
    {
        if (_forceClose) return;

        // While LanviRa shows a modal dialog, the call is dropped, so that dialog is neither
        // raised over nor given a new file.
        if (_lanviRaWindow?.IsModalDialogOpen == true)
        {
            _log.Info("ShowLanviRaWindow ignored because the LanviRa window is blocked by a modal dialog");
            return;
        }

        if (_lanviRaWindow == null)
        {
            _lanviRaWindow = new LanviRaWindow();
            // When the window closes, any pending activation is stopped and the field is cleared,
            // so the next call creates a fresh window.
            _lanviRaWindow.Closed += (_, _) =>
            {
                CancelLanviRaActivation();
                _lanviRaWindow = null;
            };
            if (!string.IsNullOrWhiteSpace(selectedFilePath))
            {
                // A blank deviceId means the file is not tied to a device.
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    _lanviRaWindow.SetSelectedFile(selectedFilePath);
                }
                else
                {
                    _lanviRaWindow.SetSelectedFileForDevice(selectedFilePath, deviceId);
                }
            }
            // Not awaited. The window appears only after its first page is ready, and this call
            // returns straight away.
            _ = ShowPreparedLanviRaWindowAsync(_lanviRaWindow);
            return;
        }

        if (!string.IsNullOrWhiteSpace(selectedFilePath))
        {
            var accepted = string.IsNullOrWhiteSpace(deviceId)
                ? _lanviRaWindow.SetSelectedFile(selectedFilePath)
                : _lanviRaWindow.SetSelectedFileForDevice(selectedFilePath, deviceId);
            // If the window turns the file down, it is left as it is: not restored and not
            // activated.
            if (!accepted)
                return;
        }

        if (_lanviRaWindow.WindowState == WindowState.Minimized)
            _lanviRaWindow.WindowState = WindowState.Normal;

        _lanviRaWindow.Activate();
        // WPF Activate alone can fail to take the foreground, so the retry sequence runs as well.
        ForceActivateLanviRaWindow();
    }

    /// <summary>
    /// Loads the first page before Show, so the window does not open empty.
    /// </summary>
    private async Task ShowPreparedLanviRaWindowAsync(LanviRaWindow window)
    {
        try
        {
            await window.PrepareInitialPageAsync();
            // After the await, the window may have been replaced or the control center
            // force-closed; in that case it is not shown.
            if (_forceClose || !ReferenceEquals(_lanviRaWindow, window))
                return;
            window.Show();
            ForceActivateLanviRaWindow();
        }
        catch (Exception ex)
        {
            _log.Warn("LanviRa window preparation failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            // Closes only the window this call prepared. The Closed handler then clears
            // _lanviRaWindow.
            if (ReferenceEquals(_lanviRaWindow, window))
                window.Close();
        }
    }

    /// <summary>
    /// List version of the file overload: a null list is rejected, and a new window is shown at
    /// once without PrepareInitialPageAsync.
    /// </summary>
    internal void ShowLanviRaWindow(IReadOnlyList<string> selectedFilePaths, string? deviceId = null)
    {
        if (selectedFilePaths == null)
        {
            _log.Warn("ShowLanviRaWindow ignored because the selected file path list is null");
            return;
        }

        if (_forceClose) return;

        if (_lanviRaWindow?.IsModalDialogOpen == true)
        {
            _log.Info("ShowLanviRaWindow ignored because the LanviRa window is blocked by a modal dialog");
            return;
        }

        if (_lanviRaWindow == null)
        {
            _lanviRaWindow = new LanviRaWindow();
            _lanviRaWindow.Closed += (_, _) =>
            {
                CancelLanviRaActivation();
                _lanviRaWindow = null;
            };
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                _lanviRaWindow.SetSelectedFiles(selectedFilePaths);
            }
            else
            {
                _lanviRaWindow.SetSelectedFilesForDevice(selectedFilePaths, deviceId);
            }
            _lanviRaWindow.Show();
            ForceActivateLanviRaWindow();
            return;
        }

        var accepted = string.IsNullOrWhiteSpace(deviceId)
            ? _lanviRaWindow.SetSelectedFiles(selectedFilePaths)
            : _lanviRaWindow.SetSelectedFilesForDevice(selectedFilePaths, deviceId);
        if (!accepted)
            return;

        if (_lanviRaWindow.WindowState == WindowState.Minimized)
            _lanviRaWindow.WindowState = WindowState.Normal;

        _lanviRaWindow.Activate();
        ForceActivateLanviRaWindow();
    }

    /// <summary>
    /// Sets the menu selection on a new or existing window. Unlike the file overloads, it does not
    /// check IsModalDialogOpen.
    /// </summary>
    internal void ShowLanviRaWindow(LanviRaMenuSelection selection)
    {
        if (_forceClose) return;

        if (_lanviRaWindow == null)
        {
            _lanviRaWindow = new LanviRaWindow();
            _lanviRaWindow.Closed += (_, _) =>
            {
                CancelLanviRaActivation();
                _lanviRaWindow = null;
            };
            _lanviRaWindow.SetMenuSelection(selection);
            _lanviRaWindow.Show();
            ForceActivateLanviRaWindow();
            return;
        }

        _lanviRaWindow.SetMenuSelection(selection);

        if (_lanviRaWindow.WindowState == WindowState.Minimized)
            _lanviRaWindow.WindowState = WindowState.Normal;

        _lanviRaWindow.Activate();
        ForceActivateLanviRaWindow();
    }

    /// <summary>
    /// Starts a new retry sequence for the current LanviRa window and cancels any sequence already
    /// running, so only one runs at a time.
    /// </summary>
    private void ForceActivateLanviRaWindow()
    {
        var lanviRaWindow = _lanviRaWindow;
        if (lanviRaWindow == null)
            return;

        CancelLanviRaActivation();
        var activationCts = new CancellationTokenSource();
        _lanviRaActivationCts = activationCts;
        _ = ActivateLanviRaWindowAsync(lanviRaWindow, activationCts);
    }

    /// <summary>
    /// Each attempt waits its delay and checks that the window is still current and visible, then
    /// tries to activate it. When an attempt reaches the foreground, it waits 120 ms and checks
    /// again before it drops topmost. If all four attempts fail, the window stays topmost for 2
    /// more seconds and then topmost is cleared.
    /// </summary>
    private async Task ActivateLanviRaWindowAsync(LanviRaWindow lanviRaWindow, CancellationTokenSource activationCts)
    {
        var cancellationToken = activationCts.Token;
        try
        {
            // With no native handle yet, there is nothing to activate, so it ends without
            // retrying.
            var hwnd = new WindowInteropHelper(lanviRaWindow).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            for (var attempt = 0; attempt < LanviRaActivationRetryDelays.Length; attempt++)
            {
                await Task.Delay(LanviRaActivationRetryDelays[attempt], cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                // Stops when the window was closed or replaced, or when it was hidden, while
                // waiting.
                if (!ReferenceEquals(_lanviRaWindow, lanviRaWindow) || !lanviRaWindow.IsVisible)
                    return;

                var currentAttempt = attempt;
                var activated = await Dispatcher.InvokeAsync(() =>
                    TryActivateLanviRaWindow(lanviRaWindow, hwnd, currentAttempt));
                if (!activated)
                    continue;

                // This second wait lets another window that grabs focus right after activation
                // show up in the check below.
                await Task.Delay(TimeSpan.FromMilliseconds(120), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                var foregroundConfirmed = await Dispatcher.InvokeAsync(() =>
                    ReferenceEquals(_lanviRaWindow, lanviRaWindow)
                    && lanviRaWindow.IsVisible
                    && NativeMethods.GetForegroundWindow() == hwnd);
                if (foregroundConfirmed)
                {
                    ClearLanviRaTopmost(lanviRaWindow, hwnd, "foreground-confirmed");
                    return;
                }
            }

            // The window stays topmost for a while, so it remains visible even though it could not
            // take the foreground.
            _log.Warn("LanviRa activation did not become foreground after retries; temporary topmost retained for 2 seconds");
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            if (!ReferenceEquals(_lanviRaWindow, lanviRaWindow))
                return;
            await Dispatcher.InvokeAsync(() => ClearLanviRaTopmost(lanviRaWindow, hwnd, "activation-timeout"));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _log.Debug("LanviRa activation canceled");
        }
        catch (Exception ex)
        {
            _log.Warn("LanviRa activation failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
        }
        finally
        {
            // A newer sequence may already have put its own source in the field; only a field that
            // still holds this source is cleared. The source is disposed here because this method
            // owns it.
            if (ReferenceEquals(_lanviRaActivationCts, activationCts))
                _lanviRaActivationCts = null;
            activationCts.Dispose();
        }
    }

    /// <summary>
    /// Makes the window topmost, then calls Activate and SetForegroundWindow. If another window
    /// still has the foreground, it tries again with attached input. The result is true only if the
    /// window really is the foreground window, and any exception counts as false.
    /// </summary>
    private bool TryActivateLanviRaWindow(LanviRaWindow lanviRaWindow, IntPtr hwnd, int attempt)
    {
        try
        {
            if (lanviRaWindow.WindowState == WindowState.Minimized)
                lanviRaWindow.WindowState = WindowState.Normal;

            // Topmost here is temporary; ClearLanviRaTopmost removes it once activation is
            // confirmed or has timed out.
            var zOrderResult = NativeMethods.SetWindowPos(
                hwnd,
                NativeMethods.HWND_TOPMOST,
                0,
                0,
                0,
                0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_SHOWWINDOW);
            var activateResult = lanviRaWindow.Activate();
            var foregroundResult = NativeMethods.SetForegroundWindow(hwnd);
            var attachedInput = false;
            if (NativeMethods.GetForegroundWindow() != hwnd)
                attachedInput = TryActivateWithAttachedInput(hwnd);
            var foreground = NativeMethods.GetForegroundWindow() == hwnd;
            _log.Debug("LanviRa activation: attempt={0}, zOrderResult={1}, activateResult={2}, foregroundResult={3}, attachedInput={4}, visible={5}, active={6}, foreground={7}",
                attempt, zOrderResult, activateResult, foregroundResult, attachedInput, lanviRaWindow.IsVisible, lanviRaWindow.IsActive, foreground);
            return foreground;
        }
        catch (Exception ex)
        {
            _log.Warn("LanviRa activation attempt failed: " +
                $"attempt={attempt}, errorType={ex.GetType().Name}, error={AppLog.MaskMessage(ex.Message)}");
            return false;
        }
    }

    /// <summary>
    /// Windows may refuse SetForegroundWindow from a thread that does not own the foreground.
    /// Attaching this thread's input to the foreground thread lets the call through.
    /// </summary>
    private static bool TryActivateWithAttachedInput(IntPtr hwnd)
    {
        var foreground = NativeMethods.GetForegroundWindow();
        // Returns false when there is no foreground window, or when the target already is the
        // foreground window.
        if (foreground == IntPtr.Zero || foreground == hwnd)
            return false;

        var foregroundThreadId = NativeMethods.GetWindowThreadProcessId(foreground, out _);
        var currentThreadId = NativeMethods.GetCurrentThreadId();
        // A thread id of 0 means the lookup failed.
        if (foregroundThreadId == 0 || currentThreadId == 0)
            return false;

        // When the foreground window belongs to this thread, no attach is needed.
        if (foregroundThreadId == currentThreadId)
        {
            NativeMethods.BringWindowToTop(hwnd);
            NativeMethods.SetForegroundWindow(hwnd);
            return NativeMethods.GetForegroundWindow() == hwnd;
        }

        if (!NativeMethods.AttachThreadInput(currentThreadId, foregroundThreadId, true))
            return false;

        try
        {
            NativeMethods.BringWindowToTop(hwnd);
            NativeMethods.SetForegroundWindow(hwnd);
            return NativeMethods.GetForegroundWindow() == hwnd;
        }
        finally
        {
            // Runs even if the calls above throw, so the two threads' input is always detached
            // again.
            NativeMethods.AttachThreadInput(currentThreadId, foregroundThreadId, false);
        }
    }

    /// <summary>
    /// Makes the window non-topmost but keeps its size and position; a replaced window is left
    /// alone.
    /// </summary>
    private void ClearLanviRaTopmost(LanviRaWindow lanviRaWindow, IntPtr hwnd, string reason)
    {
        if (!ReferenceEquals(_lanviRaWindow, lanviRaWindow))
            return;

        var result = NativeMethods.SetWindowPos(
            hwnd,
            NativeMethods.HWND_NOTOPMOST,
            0,
            0,
            0,
            0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE);
        _log.Debug("LanviRa activation topmost cleared: reason={0}, result={1}, foreground={2}",
            reason, result, NativeMethods.GetForegroundWindow() == hwnd);
    }

    /// <summary>
    /// Only signals cancellation; the running sequence disposes the source in its finally block.
    /// </summary>
    private void CancelLanviRaActivation()
    {
        _lanviRaActivationCts?.Cancel();
    }

    /// <summary>
    /// Sets the cached sub-view page as MainFrame content, resets its inner navigation to the given
    /// root page with the parameter, and starts the show sequence.
    /// </summary>
    public void ShowSubPanel(PageKey pageKey, string title, object? parameter = null)
    {
        if (_forceClose) return;
        AppLog.Info($"[CC] ShowSubPanel: pageKey={pageKey}, title={title}");

        var subPage = GetOrCreateSubViewPage();
        NavigateMainFrame(subPage);
        subPage.NavigateToRoot(pageKey, title, parameter);
        ShowAndPosition();
    }

    /// <summary>
    /// A single sub-view page is made and reused. Its LoadCompleted handler moves the device-detail
    /// subscription to each device list that loads.
    /// </summary>
    private SubViewPage GetOrCreateSubViewPage()
    {
        if (_cachedSubViewPage != null)
            return _cachedSubViewPage;

        _cachedSubViewPage = new SubViewPage { DataContext = DataContext };
        _cachedSubViewPage.SubViewFrame.LoadCompleted += OnSubViewFrameLoadCompleted;
        return _cachedSubViewPage;
    }

    /// <summary>
    /// Does nothing when the page is already showing. Going back to the main page uses GoBack when
    /// possible, so the main page is not pushed onto the journal again.
    /// </summary>
    private void NavigateMainFrame(object page)
    {
        if (ReferenceEquals(MainFrame.Content, page))
            return;

        if (ReferenceEquals(page, _cachedMainPage) && MainFrame.CanGoBack)
        {
            MainFrame.GoBack();
            return;
        }

        MainFrame.Navigate(page);
    }

    /// <summary>
    /// Camera devices open the synthetic camera list and request a fresh camera list. Other device
    /// types open their detail page through PageFactory. An unsupported type is only logged.
    /// </summary>
    private void ShowDevicePanelDetail(DeviceModel device)
    {
        if (device.DeviceType == DeviceType.Camera)
        {
            _log.Info("DevicePanel detail navigation: Camera ball clicked, opening camera device list, id=" + device.Id);
            RequestCameraList();
            ShowSubPanel(PageKey.DeviceCenter, Strings.DeviceCenter_CameraSyntheticTitle,
                DeviceListClusterType.ForCameraSynthetic);
            return;
        }

        if (!PageFactory.TryGetDevicePageKey(device.DeviceType, out var pageKey))
        {
            _log.Warn($"DevicePanel detail navigation ignored: unsupported deviceType={device.DeviceType}, id={device.Id}");
            return;
        }

        _log.Info($"DevicePanel detail navigation: deviceType={device.DeviceType}, pageKey={pageKey}, id={device.Id}");
        ShowSubPanel(pageKey, device.Name, device);
    }

    /// <summary>
    /// Marshals to the window's dispatcher so the UI is only changed on its own thread. If the
    /// camera list is already showing, it is only brought up; otherwise the list is opened.
    /// </summary>
    private void OnCameraCombinedPromptShowReceived(string appName)
    {
        // Nothing is posted once the dispatcher has begun shutting down.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_forceClose) return;
            _log.Info("Camera combined prompt received: appName={0}", AppLog.MaskMessage(appName));
            RequestCameraList();
            if (IsCameraCombinedPromptOpen())
            {
                ShowAndPosition();
                return;
            }
            ShowSubPanel(PageKey.DeviceCenter, Strings.DeviceCenter_CameraSyntheticTitle,
                DeviceListClusterType.ForCameraSynthetic);
        });
    }

    /// <summary>
    /// Hides the panel only while it is showing the camera list, so a prompt closing does not hide
    /// an unrelated page.
    /// </summary>
    private void OnCameraCombinedPromptClosed()
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_forceClose || !IsCameraCombinedPromptOpen()) return;
            HideAndCancelPendingShow("camera-combined-prompt-closed");
        });
    }

    /// <summary>
    /// True only when MainFrame shows the sub-view page and its inner frame shows a device list
    /// bound to the ForCameraSynthetic cluster.
    /// </summary>
    private bool IsCameraCombinedPromptOpen()
    {
        return MainFrame.Content is SubViewPage subPage
            && subPage.SubViewFrame is { } subFrame
            && subFrame.Content is DeviceCenterListPage deviceListPage
            && deviceListPage.DataContext is DeviceCenterListViewModel deviceListVm
            && deviceListVm.ClusterType == DeviceListClusterType.ForCameraSynthetic;
    }

    /// <summary>
    /// Runs on the thread pool and is not awaited. A failure is only logged and does not affect
    /// navigation.
    /// </summary>
    private static void RequestCameraList()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await SmartShareService.Instance.GetCameraListAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("GetCameraList failed: " + AppLog.MaskMessage(ex.Message), ex);
            }
        });
    }

    /// <summary>
    /// Keeps at most one device-list view model subscribed. When a different page loads, the old
    /// subscription is removed first; pages that are not device lists leave no subscription.
    /// </summary>
    private void OnSubViewFrameLoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
    {
        var deviceListVm = (e.Content as DeviceCenterListPage)?.DataContext as DeviceCenterListViewModel;
        // When the same view model loads again, the handler is not added twice.
        if (ReferenceEquals(_wiredDeviceCenterListViewModel, deviceListVm))
            return;

        if (_wiredDeviceCenterListViewModel != null)
            _wiredDeviceCenterListViewModel.DeviceDetailRequested -= OnDeviceDetailRequested;

        _wiredDeviceCenterListViewModel = deviceListVm;
        if (_wiredDeviceCenterListViewModel != null)
            _wiredDeviceCenterListViewModel.DeviceDetailRequested += OnDeviceDetailRequested;
    }

    /// <summary>
    /// Detail pages go inside the cached sub-view page, so back navigation returns to the device
    /// list.
    /// </summary>
    private void OnDeviceDetailRequested(DeviceModel device)
    {
        if (_cachedSubViewPage != null)
            NavigateToDeviceDetail(_cachedSubViewPage, device);
    }

    private static void NavigateToDeviceDetail(SubViewPage subPage, DeviceModel device)
    {
        if (!PageFactory.TryGetDevicePageKey(device.DeviceType, out var pageKey))
        {
            AppLog.Warn($"Unsupported device type: {device.DeviceType}, id={device.Id}");
            return;
        }

        subPage.NavigateToDetail(pageKey, device.Name, device);
    }

    public void HidePanel()
    {
        HideAndCancelPendingShow("hide-panel");
    }

    /// <summary>
    /// Reports whether a deactivation hide happened within the last given number of milliseconds.
    /// For example, after a hide at tick 10,000, a call at tick 10,150 with 200 gives 150 ≤ 200, so
    /// it returns true.
    /// </summary>
    public bool WasHiddenByDeactivationRecently(int milliseconds)
    {
        if (_lastDeactivatedHideTick <= 0)
            return false;

        return Environment.TickCount64 - _lastDeactivatedHideTick <= milliseconds;
    }

    /// <summary>
    /// Follows IsVisible. A show that is still pending, with the window not yet visible, counts as
    /// hidden.
    /// </summary>
    public void TogglePanel()
    {
        if (_forceClose) return;

        if (IsVisible)
            HidePanel();
        else
            ShowPanel();
    }

    /// <summary>
    /// The flag is set before Close, so OnClosing lets the close go through. Incrementing the
    /// version drops any queued stabilization callbacks.
    /// </summary>
    public void ForceClose()
    {
        _forceClose = true;
        _showPending = false;
        _showStabilizing = false;
        _layoutRequestVersion++;
        _hwndSource?.RemoveHook(WndProc);
        Close();
    }

    /// <summary>
    /// Places the hidden window first; the window becomes visible later, in
    /// FinalizeLayoutStabilization.
    /// </summary>
    private void ShowAndPosition()
    {
        ControlCenterDpiDiagnostics.EnsureCurrentThreadPerMonitorV2("show-before-handle");
        // EnsureHandle creates the native window and raises SourceInitialized, which normally sets
        // _hwnd itself. The second check fills the field only if that did not happen.
        if (_hwnd == IntPtr.Zero)
        {
            var handle = new WindowInteropHelper(this).EnsureHandle();
            if (_hwnd == IntPtr.Zero)
                _hwnd = handle;
        }

        // Clearing the deferred flag means a deactivation from an earlier show has no effect on
        // this one.
        _showPending = true;
        _showStabilizing = true;
        _deactivatedDuringShowStabilization = false;
        RestoreLogicalWindowSize("show-before-preposition");
        // A DPI of 0 is passed for the show. Only the WM_DPICHANGED path passes an actual DPI.
        ControlCenterWindowPlacement.Apply(_hwnd, 0, "show-preposition");
        ControlCenterDpiDiagnostics.LogSnapshot(this, _hwnd, "show-after-preposition");
        ScheduleLayoutStabilization(0, "show");
    }

    /// <summary>
    /// Two dispatcher hops, Loaded priority and then Render priority, let WPF finish layout before
    /// the final placement.
    /// </summary>
    private void ScheduleLayoutStabilization(uint dpi, string stage)
    {
        // Captured per request. For example, a show takes version 5 and a DPI change right after
        // takes 6, so the show's callbacks find 6 ≠ 5 and return.
        var requestVersion = ++_layoutRequestVersion;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (_forceClose || _hwnd == IntPtr.Zero || requestVersion != _layoutRequestVersion)
                return;

            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                FinalizeLayoutStabilization(requestVersion, dpi, stage)));
        }));
    }

    /// <summary>
    /// Restores the size and places the window with the given DPI, then shows and activates it if a
    /// show is pending. One more render pass reapplies placement, and an Input-priority pass ends
    /// the show sequence.
    /// </summary>
    private void FinalizeLayoutStabilization(long requestVersion, uint dpi, string stage)
    {
        if (_forceClose || _hwnd == IntPtr.Zero || requestVersion != _layoutRequestVersion)
            return;

        RestoreLogicalWindowSize(stage + "-before-final-placement");
        ControlCenterWindowPlacement.Apply(_hwnd, dpi, stage + "-final-placement");
        // Checked again after placement, so a request that was replaced or a close that came
        // during Apply does not go on to show the window.
        if (_forceClose || requestVersion != _layoutRequestVersion)
            return;

        if (_showPending)
        {
            _showPending = false;
            // Show is called only here, after placement, so the window first appears at its final
            // position.
            if (!IsVisible)
                Show();
            ActivateControlCenter(stage + "-show");
        }

        // After the first frame renders, size and placement are applied again and the window is
        // activated again, unless it was deactivated in the meantime.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            if (_forceClose || _hwnd == IntPtr.Zero || requestVersion != _layoutRequestVersion)
                return;

            RestoreLogicalWindowSize(stage + "-after-render");
            ControlCenterWindowPlacement.Apply(_hwnd, 0, stage + "-after-render");
            if (_showStabilizing && !_deactivatedDuringShowStabilization && IsVisible)
                ActivateControlCenter(stage + "-after-render");
            ControlCenterDpiDiagnostics.LogSnapshot(this, _hwnd, stage + "-stabilized");

            // Input priority runs after the render work above, so the show sequence ends only once
            // it has settled.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (requestVersion != _layoutRequestVersion)
                    return;

                _showStabilizing = false;
                _log.Debug("ControlCenter show stabilization completed: stage={0}, visible={1}, active={2}",
                    stage, IsVisible, IsActive);
                // A deactivation held back during the sequence is handled now. The window hides
                // only if it is still inactive.
                if (_deactivatedDuringShowStabilization)
                {
                    _deactivatedDuringShowStabilization = false;
                    _log.Debug("ControlCenter rechecking deferred deactivation after show stabilization: visible={0}, active={1}",
                        IsVisible, IsActive);
                    HideAfterDeactivationIfInactive("deactivated-after-show-stabilization");
                }
            }));
        }));
    }

    /// <summary>
    /// The panel is always 328×568 in device-independent units. For example, if a DPI change leaves
    /// the width at 327.5, it is set back, and the change is logged because it exceeds 0.01.
    /// </summary>
    private void RestoreLogicalWindowSize(string stage)
    {
        const double expectedWidth = 328;
        const double expectedHeight = 568;
        var before = (Width, Height);
        Width = expectedWidth;
        Height = expectedHeight;
        if (Math.Abs(before.Width - Width) > 0.01 || Math.Abs(before.Height - Height) > 0.01)
        {
            _log.Info("ControlCenter logical size restored: stage={0}, before=({1:F2},{2:F2}), after=({3:F2},{4:F2})",
                stage, before.Width, before.Height, Width, Height);
        }
    }

    /// <summary>
    /// Makes the panel topmost and tries Activate and SetForegroundWindow.
    /// NativeMethods.SetWindowActive is used only when SetForegroundWindow fails.
    /// </summary>
    private void ActivateControlCenter(string stage)
    {
        var zOrderResult = NativeMethods.SetWindowPos(
            _hwnd,
            NativeMethods.HWND_TOPMOST,
            0,
            0,
            0,
            0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_SHOWWINDOW);
        var activateResult = Activate();
        var foregroundResult = NativeMethods.SetForegroundWindow(_hwnd);
        if (!foregroundResult)
        {
            _log.Debug("SetForegroundWindow failed, trying SetWindowActive with simulated click, stage=" + stage);
            NativeMethods.SetWindowActive(_hwnd);
        }
        _log.Debug("ControlCenter activation: stage={0}, zOrderResult={1}, activateResult={2}, foregroundResult={3}, visible={4}, active={5}",
            stage, zOrderResult, activateResult, foregroundResult, IsVisible, IsActive);
    }

    /// <summary>
    /// Ends any show still in progress. Incrementing the version makes queued callbacks return, so
    /// a pending Show cannot reopen the window right after it was hidden.
    /// </summary>
    private void HideAndCancelPendingShow(string reason)
    {
        _showPending = false;
        _showStabilizing = false;
        _deactivatedDuringShowStabilization = false;
        _layoutRequestVersion++;
        if (IsVisible)
            Hide();
        _log.Debug("ControlCenter hidden: reason={0}, visible={1}", reason, IsVisible);
    }

    /// <summary>
    /// Only Escape is handled. An edit in progress is cancelled before the panel hides, and the key
    /// is marked handled.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        _log.Info("Escape pressed, hiding control center");

        if (DataContext is ControlCenterViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }

        HideAndCancelPendingShow("escape");
        e.Handled = true;
    }

    /// <summary>
    /// Each left mouse press inside the panel runs the full activation again.
    /// </summary>
    private void OnWindowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ActivateControlCenter("preview-mouse-left-button-down");
    }

    /// <summary>
    /// If the panel becomes active again during the show sequence, the held-back deactivation no
    /// longer applies.
    /// </summary>
    private void OnActivated(object sender, EventArgs e)
    {
        if (!_showStabilizing || !_deactivatedDuringShowStabilization)
            return;

        _deactivatedDuringShowStabilization = false;
        _log.Debug("Deferred deactivation cleared because control center became active again");
    }

    /// <summary>
    /// The hide check is posted at Input priority, so it runs after activation changes that are
    /// already queued. A panel that is active again by then stays open.
    /// </summary>
    private void OnDeactivated(object? s, EventArgs e)
    {
        if (_forceClose) return;
        // A modal dialog taking focus must not hide the panel that owns it.
        if (_modalDialogDepth > 0)
        {
            _log.Debug("Deactivated ignored while modal dialog is open: depth={0}", _modalDialogDepth);
            return;
        }
        // A deactivation during the show sequence is only recorded here; the sequence's final pass
        // checks it again.
        if (_showStabilizing && IsVisible)
            _deactivatedDuringShowStabilization = true;
        _log.Debug("Deactivated fired, scheduling check: showStabilizing={0}, deferred={1}, foreground={2}",
            _showStabilizing, _deactivatedDuringShowStabilization, DescribeForegroundWindow());
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (_forceClose) return;
            // During the show sequence the posted check only logs, because the final pass handles
            // the recorded flag.
            if (_showStabilizing)
            {
                _log.Debug(
                    "Deactivated during show stabilization: visible={0}, active={1}, showPending={2}, deferred={3}",
                    IsVisible, IsActive, _showPending, _deactivatedDuringShowStabilization);
                return;
            }
            HideAfterDeactivationIfInactive("deactivated");
        }));
    }

    /// <summary>
    /// Hides only if the panel is visible and still inactive; an edit in progress is cancelled, and
    /// the time is recorded for WasHiddenByDeactivationRecently.
    /// </summary>
    private void HideAfterDeactivationIfInactive(string reason)
    {
        _log.Debug("Deactivated check: reason={0}, visible={1}, active={2}, foreground={3}",
            reason, IsVisible, IsActive, DescribeForegroundWindow());
        if (!IsVisible || IsActive) return;
        if (DataContext is ControlCenterViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
        _lastDeactivatedHideTick = Environment.TickCount64;
        HideAndCancelPendingShow(reason);
    }

    /// <summary>
    /// Builds a log string describing the foreground window and returns a fallback string instead
    /// of throwing. Window titles are read into a 256-character buffer, and the process name and
    /// title are masked.
    /// </summary>
    private static string DescribeForegroundWindow()
    {
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground == IntPtr.Zero)
            return "hwnd=0x0";

        try
        {
            _ = NativeMethods.GetWindowThreadProcessId(foreground, out var processId);
            var titleBuilder = new StringBuilder(256);
            _ = NativeMethods.GetWindowText(foreground, titleBuilder, titleBuilder.Capacity);

            var processName = "unknown";
            try
            {
                // Looked up separately, so a process that can't be read, for example one that has
                // exited, still leaves the handle and title in the result.
                processName = Process.GetProcessById((int)processId).ProcessName;
            }
            catch (Exception ex)
            {
                processName = "unknown(" + ex.GetType().Name + ")";
            }

            return $"hwnd=0x{foreground.ToInt64():X}, pid={processId}, " +
                $"process={AppLog.MaskMessage(processName)}, " +
                $"title={AppLog.MaskMessage(titleBuilder.ToString())}";
        }
        catch (Exception ex)
        {
            return $"hwnd=0x{foreground.ToInt64():X}, describeFailed={ex.GetType().Name}:{AppLog.MaskMessage(ex.Message)}";
        }
    }

    /// <summary>
    /// Unless ForceClose is in progress, a close request is cancelled and the panel is only hidden,
    /// so the same window is reused.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_forceClose) return;
        e.Cancel = true;

        if (DataContext is ControlCenterViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }

        HideAndCancelPendingShow("closing");
    }

    /// <summary>
    /// Removes the subscriptions to the long-lived ThemeManager and SmartShareService and releases
    /// the cached pages. The singleton is cleared only if it still points to this window, so the
    /// next GetInstance creates a new one.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        SmartShareService.Instance.CameraCombinedPromptShowReceived -= OnCameraCombinedPromptShowReceived;
        SmartShareService.Instance.CameraCombinedPromptClosed -= OnCameraCombinedPromptClosed;
        _hwndSource?.RemoveHook(WndProc);
        _hwndSource = null;
        if (_wiredDeviceCenterListViewModel != null)
        {
            _wiredDeviceCenterListViewModel.DeviceDetailRequested -= OnDeviceDetailRequested;
            _wiredDeviceCenterListViewModel = null;
        }
        if (_cachedSubViewPage != null)
        {
            _cachedSubViewPage.SubViewFrame.LoadCompleted -= OnSubViewFrameLoadCompleted;
            _cachedSubViewPage.Cleanup();
            _cachedSubViewPage = null;
        }
        _cachedMainPage = null;
        lock (_lock)
        {
            if (ReferenceEquals(_instance, this))
                _instance = null;
        }
    }

    /// <summary>
    /// Before the handle exists, nothing is applied; OnSourceInitialized applies the current theme
    /// then.
    /// </summary>
    private void OnThemeChanged(bool isDark)
    {
        if (_hwnd != IntPtr.Zero)
            ApplyAcrylic(_hwnd, isDark);
    }

    /// <summary>
    /// Writes an acrylic accent policy, tinted by theme, into unmanaged memory and passes its
    /// pointer to SetWindowCompositionAttribute.
    /// </summary>
    private static void ApplyAcrylic(IntPtr hwnd, bool isDark)
    {
        uint color = isDark ? AcrylicColorDark : AcrylicColorLight;

        var accent = new NativeMethods.AccentPolicy
        {
            AccentState = NativeMethods.AccentState.ACCENT_ENABLE_ACRYLICBLURBEHIND,
            GradientColor = color
        };

        int accentSize = Marshal.SizeOf(accent);
        // The composition data holds a pointer, so the policy has to be copied into unmanaged
        // memory first.
        IntPtr accentPtr = Marshal.AllocHGlobal(accentSize);
        try
        {
            Marshal.StructureToPtr(accent, accentPtr, false);
            var data = new NativeMethods.WindowCompositionAttributeData
            {
                Attribute = NativeMethods.WindowCompositionAttribute.WCA_ACCENT_POLICY,
                Data = accentPtr,
                SizeOfData = accentSize
            };
            NativeMethods.SetWindowCompositionAttribute(hwnd, ref data);
        }
        finally
        {
            // Freed in finally, so the buffer is released even if the native call throws.
            Marshal.FreeHGlobal(accentPtr);
        }
    }
}
