/*
 * Wraps a Windows Forms NotifyIcon for the WPF app: it loads a light, a dark and a sharing icon
 * once, then chooses which one to show from the tray theme and a blink state. Raw mouse events
 * become higher-level events. A 200 ms click timer holds back a single click so that a double
 * click can cancel it, and a right press opens a popup menu. The blink timer flips a flag every
 * second, and ApplyTrayIcon is the one place that turns the theme and blink flags into the shown
 * icon. Public state changes are run on the WPF dispatcher, and Dispose unhooks the static event
 * subscriptions and frees the icons.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Win32;
using RenroRix.Interop;
using RenroRix.Themes;
using IoPath = System.IO.Path;

namespace RenroRix.Tray;

public sealed class TrayManager : IDisposable
{
    private static readonly AppLogger _log = AppLog.For<TrayManager>();

    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// Started on the first left press. If it ticks before a double click stops it, SingleClick is
    /// raised.
    /// </summary>
    private readonly DispatcherTimer _clickTimer;
    private readonly DispatcherTimer _blinkTimer;
    private readonly Icon _defaultLightIcon;
    private readonly Icon _defaultDarkIcon;
    private readonly Icon _sharingIcon;

    /// <summary>
    /// Popup currently open, if any. Its Closed handler clears this only while it is still the
    /// current one.
    /// </summary>
    private TrayPopupWindow? _trayPopup;
    private bool _disposed;
    /// <summary>
    /// TickCount64 value in milliseconds at the last left double click. Later left presses are
    /// measured against it.
    /// </summary>
    private long _doubleClickTick;

    /// <summary>
    /// Only consulted while _isBlinking is true; it alternates on each blink tick to show or hide
    /// the sharing icon.
    /// </summary>
    private bool _isSharingIconVisible;
    private bool _isBlinking;

    /// <summary>
    /// Last constructed manager. Dispose clears it only if it still refers to that instance.
    /// </summary>
    public static TrayManager? Instance { get; private set; }

    public event Action? SingleClick;
    public event Action? LeftMouseDown;
    public event Action? DoubleClick;
    public event Action? OpenClientRequested;
    public event Action? RemoteControlRequested;
    public event Action? ExitRequested;

    /// <summary>
    /// Queried each time the popup opens. A null provider, a throwing provider or a result with
    /// blank Text falls back to resource strings.
    /// </summary>
    public Func<RemoteControlMenuText>? RemoteControlMenuTextProvider { get; set; }

    public TrayManager()
    {
        _clickTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _clickTimer.Tick += OnClickTimerTick;

        _blinkTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _blinkTimer.Tick += OnBlinkTimerTick;

        // Loaded once and reused for every icon swap; Dispose releases them.
        _defaultDarkIcon = LoadDefaultTrayIcon(isDark: true);
        _defaultLightIcon = LoadDefaultTrayIcon(isDark: false);
        _sharingIcon = LoadSharingTrayIcon();

        _notifyIcon = new NotifyIcon
        {
            Text    = Resources.Strings.TrayIcon_Tooltip,
            Visible = true,
            Icon    = ThemeManager.Instance.IsTrayDark ? _defaultDarkIcon : _defaultLightIcon
        };

        _notifyIcon.MouseDown += OnMouseDown;
        _notifyIcon.MouseDoubleClick += OnMouseDoubleClick;

        // Both sources hold a reference to this object through the handlers until Dispose removes
        // them.
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

        Instance = this;

        // Runs after the icon is visible so the registry entry for this executable can be promoted
        // if it already exists.
        EnsureTrayIconVisible();
    }

    private void OnThemeChanged(bool isDark)
    {
        ApplyTrayIcon();
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Only General and Desktop preference changes refresh the icon and ask ThemeManager to
        // re-read the system theme.
        if (e.Category == UserPreferenceCategory.General
            || e.Category == UserPreferenceCategory.Desktop)
        {
            RefreshTrayIcon();
            ThemeManager.Instance.RefreshSystemTheme();
        }
    }

    /// <summary>
    /// Can be called from any thread. The dispatcher hop keeps all icon changes on the UI thread,
    /// and the dispose check stops work after teardown.
    /// </summary>
    public void RefreshTrayIcon()
    {
        RunOnDispatcher(() =>
        {
            if (_disposed) return;
            ApplyTrayIcon();
        });
    }

    public void StartSharingBlink()
    {
        RunOnDispatcher(() =>
        {
            if (_disposed)
            {
                _log.Warn("StartSharingBlink ignored because tray manager is disposed");
                return;
            }

            _log.Info($"StartSharingBlink: previousBlinking={_isBlinking}, previousSharingIconVisible={_isSharingIconVisible}");
            // Starts in the hidden phase, so the default icon shows first and the sharing icon
            // appears at the first tick one second later. Calling this while already blinking
            // restarts the phase.
            _isBlinking = true;
            _isSharingIconVisible = false;
            _blinkTimer.Start();
            ApplyTrayIcon();
        });
    }

    public void StopSharingBlink()
    {
        RunOnDispatcher(() =>
        {
            if (_disposed)
            {
                _log.Warn("StopSharingBlink ignored because tray manager is disposed");
                return;
            }

            _log.Info($"StopSharingBlink: previousBlinking={_isBlinking}, previousSharingIconVisible={_isSharingIconVisible}, timerEnabled={_blinkTimer.IsEnabled}");
            // The timer is stopped before the flags are reset so that no later tick can bring the
            // sharing icon back.
            _blinkTimer.Stop();
            _isBlinking = false;
            _isSharingIconVisible = false;
            ApplyTrayIcon();
        });
    }

    /// <summary>
    /// Runs the action inline when there is no WPF application or the caller is already on its
    /// thread. Otherwise Invoke blocks the caller until the UI thread has run it.
    /// </summary>
    private void RunOnDispatcher(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

    private void OnBlinkTimerTick(object? sender, EventArgs e)
    {
        if (_disposed) return;

        // Example: after StartSharingBlink the flag is false; the tick at 1 s sets true (sharing
        // icon), the tick at 2 s sets false (theme icon), and so on.
        _isSharingIconVisible = !_isSharingIconVisible;
        _log.Debug($"OnBlinkTimerTick: sharingIconVisible={_isSharingIconVisible}");
        ApplyTrayIcon();
    }

    private void ApplyTrayIcon()
    {
        // The sharing icon needs both flags set. In every other case the theme decides between the
        // dark and light icons.
        var icon = _isBlinking && _isSharingIconVisible
            ? _sharingIcon
            : ThemeManager.Instance.IsTrayDark ? _defaultDarkIcon : _defaultLightIcon;
        SetTrayIcon(icon);
    }

    private void SetTrayIcon(Icon icon)
    {
        _notifyIcon.Icon = icon;
    }

    /// <summary>
    /// Lookup order: the themed file under Tray next to the executable, then the generic
    /// NotifyIcon.ico there, then the first embedded resource whose name ends with NotifyIcon.ico
    /// (case-insensitive), and finally a drawn icon.
    /// </summary>
    private static Icon LoadDefaultTrayIcon(bool isDark)
    {
        var fileName = isDark ? "NotifyIcon_Dark.ico" : "NotifyIcon_Light.ico";
        var exePath = IoPath.Combine(AppContext.BaseDirectory, "Tray", fileName);
        if (File.Exists(exePath))
            return new Icon(exePath);

        exePath = IoPath.Combine(AppContext.BaseDirectory, "Tray", "NotifyIcon.ico");
        if (File.Exists(exePath))
            return new Icon(exePath);

        var asm = typeof(TrayManager).Assembly;
        var resName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("NotifyIcon.ico", StringComparison.OrdinalIgnoreCase));

        if (resName != null)
        {
            using var stream = asm.GetManifestResourceStream(resName);
            if (stream != null)
                return new Icon(stream);
        }

        return CreateFallbackIcon();
    }

    /// <summary>
    /// Has no embedded-resource step. If the file is missing, blinking alternates between the theme
    /// icon and the drawn fallback icon.
    /// </summary>
    private static Icon LoadSharingTrayIcon()
    {
        var exePath = IoPath.Combine(AppContext.BaseDirectory, "Tray", "NotifyIcon_Sharing.ico");
        if (File.Exists(exePath))
            return new Icon(exePath);

        return CreateFallbackIcon();
    }

    /// <summary>
    /// Draws a 16x16 blue circle with a white letter. GetHicon creates an unmanaged handle that
    /// Icon.FromHandle does not own. Saving it to a stream and reloading gives an Icon with its own
    /// copy, so the handle can be destroyed in finally.
    /// </summary>
    private static Icon CreateFallbackIcon()
    {
        using var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.Transparent);
        g.FillEllipse(System.Drawing.Brushes.DodgerBlue, 1, 1, 14, 14);
        g.DrawString("M",
            new Font("Segoe UI", 7, System.Drawing.FontStyle.Bold),
            System.Drawing.Brushes.White, 2, 1);

        var hIcon = bmp.GetHicon();
        try
        {
            using var temp = Icon.FromHandle(hIcon);
            var ms = new MemoryStream();
            temp.Save(ms);
            ms.Position = 0;
            return new Icon(ms);
        }
        finally
        {
            NativeMethods.DestroyIcon(hIcon);
        }
    }

    /// <summary>
    /// Scans the per-user notification-area settings for an entry whose executable path matches
    /// this process and sets its IsPromoted DWORD to 1. It stops at the first match. Any exception
    /// is logged as a warning and swallowed.
    /// </summary>
    private static void EnsureTrayIconVisible()
    {
        const string KeyPath = @"Control Panel\NotifyIconSettings";

        try
        {
            var currentPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(currentPath)) return;

            using var baseKey = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
            if (baseKey == null) return;

            foreach (var subName in baseKey.GetSubKeyNames())
            {
                using var itemKey = baseKey.OpenSubKey(subName, writable: true);
                if (itemKey == null) continue;

                var exePath = itemKey.GetValue("ExecutablePath") as string;
                if (string.IsNullOrEmpty(exePath)) continue;

                // Stored paths may begin with a braced folder identifier. Everything up to the
                // last '}' is dropped and the remainder is matched as a suffix, so
                // "{id}\App\x.exe" compares as "\App\x.exe".
                int lastBrace = exePath.LastIndexOf('}');
                var exeFile = lastBrace >= 0 ? exePath[(lastBrace + 1)..] : exePath;

                if (currentPath.EndsWith(exeFile, StringComparison.OrdinalIgnoreCase))
                {
                    itemKey.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "NotifyIcon IsPromoted 写入失败，不影响主功能");
        }
    }

    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Example: a double click at tick 10,000 sets _doubleClickTick. A press at 10,250
            // (elapsed 250) is dropped, while one at 10,300 starts a new click cycle.
            var elapsed = Environment.TickCount64 - _doubleClickTick;
            if (elapsed < 300)
            {
                _log.Debug("MouseDown ignored (post-dblclick suppress, elapsed={0}ms)", elapsed);
                return;
            }

            // The second press of a double click finds the timer already running, so LeftMouseDown
            // fires once per click cycle, not once per press.
            if (!_clickTimer.IsEnabled)
            {
                _log.Debug("MouseDown: timer started");
                _clickTimer.Start();
                InvokeSafely(LeftMouseDown, nameof(LeftMouseDown));
            }
        }
        else if (e.Button == MouseButtons.Right)
        {
            _log.Debug("MouseDown: right button, showing popup");
            ShowTrayPopup();
        }
    }

    private void OnMouseDoubleClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _log.Debug("MouseDoubleClick: firing DoubleClick");
            // Stopping the timer cancels the pending SingleClick, so a double click raises only
            // LeftMouseDown and DoubleClick.
            _clickTimer.Stop();
            _doubleClickTick = Environment.TickCount64;
            InvokeSafely(DoubleClick, nameof(DoubleClick));
        }
    }

    private void OnClickTimerTick(object? sender, EventArgs e)
    {
        _log.Debug("Click timer elapsed: firing SingleClick");
        // Stopped first so that each click cycle raises SingleClick only once.
        _clickTimer.Stop();
        InvokeSafely(SingleClick, nameof(SingleClick));
    }

    private RemoteControlMenuText GetRemoteControlMenuText()
    {
        try
        {
            var menuText = RemoteControlMenuTextProvider?.Invoke();
            if (!string.IsNullOrWhiteSpace(menuText?.Text))
                return menuText;
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Load tray remote control menu text failed, fallback to resource text");
        }

        return new RemoteControlMenuText(Resources.Strings.TrayMenu_RemoteControlNormal, Resources.Strings.TrayMenu_ControlDevice);
    }

    private void ShowTrayPopup()
    {
        try
        {
            // Any previous popup is closed before a new one is built, so at most one popup is
            // tracked.
            _trayPopup?.CloseByOwner();

            var remoteControlMenu = GetRemoteControlMenuText();
            var popup = new TrayPopupWindow(
            [
                new TrayPopupWindow.MenuItem(Resources.Strings.TrayMenu_OpenClient, () => InvokeSafely(OpenClientRequested, nameof(OpenClientRequested)), false, null),
                TrayPopupWindow.MenuItem.Separator(),
                new TrayPopupWindow.MenuItem(remoteControlMenu.Text, () => InvokeSafely(RemoteControlRequested, nameof(RemoteControlRequested)), false, remoteControlMenu.SecondaryText),
                TrayPopupWindow.MenuItem.Separator(),
                new TrayPopupWindow.MenuItem(Resources.Strings.TrayMenu_Exit, () => InvokeSafely(ExitRequested, nameof(ExitRequested)), false, null)
            ]);

            popup.Closed += (_, _) =>
            {
                // The identity check keeps a late Closed event from an older popup from clearing a
                // newer popup's reference.
                if (ReferenceEquals(_trayPopup, popup))
                    _trayPopup = null;
            };

            _trayPopup = popup;
            // Cursor position in screen coordinates at the time the popup is built.
            var screenPos = System.Windows.Forms.Control.MousePosition;
            popup.ShowAtPosition(screenPos.X, screenPos.Y);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Show tray popup failed");
        }
    }

    /// <summary>
    /// A throwing handler is logged instead of reaching the tray message loop. With several
    /// subscribers, one that throws stops the ones after it from running.
    /// </summary>
    private static void InvokeSafely(Action? action, string name)
    {
        if (action == null) return;
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Tray callback failed: {0}", name);
        }
    }

    public void Dispose()
    {
        // Disposing twice is harmless. The flag also makes dispatcher callbacks and blink ticks
        // that are already queued return early.
        if (_disposed) return;
        _disposed = true;

        ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

        _clickTimer.Stop();
        _blinkTimer.Stop();
        _trayPopup?.CloseByOwner();
        // The icon is hidden before Dispose so that it leaves the notification area at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        if (ReferenceEquals(Instance, this))
            Instance = null;

        // The icons are freed only after the NotifyIcon that used them has been disposed.
        _defaultLightIcon.Dispose();
        _defaultDarkIcon.Dispose();
        _sharingIcon.Dispose();
    }

    /// <summary>
    /// Text must be non-blank for a provider result to be used. SecondaryText is passed as the
    /// remote-control menu item's last argument and may be null.
    /// </summary>
    public sealed record RemoteControlMenuText(string Text, string? SecondaryText = null);
}
