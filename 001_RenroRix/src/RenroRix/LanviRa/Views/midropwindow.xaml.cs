/*
 * Code-behind for a borderless file-sending window. It creates its own view model, switches among
 * a home list, a device page, a help page and an exception page by changing visibility, and turns
 * file picks, drops, external requests and device-ball clicks into sends. A pending device target
 * and a waiting flag let SendPendingDeviceAsync retry a send that asked for a device the scan has
 * not yet found; the retry runs when scanning ends, the device list changes or the window loads. A
 * menu selection that arrives while a modal dialog is open or a transfer runs waits in a single
 * slot until the dialog closes or transferring turns off. Closing clears all pending state,
 * unhooks events, stops scanning and disposes the view model.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenroRix.ControlCenter.Controls;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.LanviRa.ViewModels;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;
using RenroRix.Themes;

namespace RenroRix.LanviRa.Views
{
    /// <summary>
    /// LanviRa 窗口 - 无边框设计
    /// </summary>
    public partial class LanviRaWindow : Window
    {
        private static readonly AppLogger _log = AppLog.For<LanviRaWindow>();
        /// <summary>
        /// Sets how long a single click on a device ball is held before it takes effect. A second
        /// press within this time arrives with ClickCount 2 and discards the held click.
        /// </summary>
        private static readonly TimeSpan DeviceBallDoubleClickDelay = TimeSpan.FromMilliseconds(300);

        private readonly LanviRaViewModel _viewModel;
        /// <summary>
        /// OnLoaded and PrepareInitialPageAsync both fill this with ??=, so the first scan starts
        /// only once, whichever of them runs first.
        /// </summary>
        private Task? _initialScanTask;
        private IntPtr _hwnd;
        /// <summary>
        /// Holds the device for the next send. It is set by external device requests, device clicks
        /// and TrySetDeviceTarget. It is cleared on return to the home page, on leaving the device
        /// page and on close.
        /// </summary>
        private PendingDeviceTarget? _pendingDeviceTarget;
        /// <summary>
        /// Set only when SendPendingDeviceAsync had to postpone a send. Calls with retry: true do
        /// nothing while this is false.
        /// </summary>
        private bool _waitingForDeviceTarget;
        /// <summary>
        /// True only while a file dialog or the cancel-confirmation dialog is showing. External
        /// file requests are refused and menu selections are queued during that time.
        /// </summary>
        private bool _isModalDialogOpen;
        /// <summary>
        /// Created on the first single click on a device ball and reused after that, so only one
        /// timer ever exists.
        /// </summary>
        private DispatcherTimer? _deviceBallClickTimer;
        /// <summary>
        /// The single click that is waiting for the timer. A double click, a click on a different
        /// device or the timer tick replaces or consumes it.
        /// </summary>
        private PendingDeviceClick? _pendingDeviceClick;
        /// <summary>
        /// Holds one queued menu selection. A newer selection overwrites an older one, and applying
        /// the selection empties the slot.
        /// </summary>
        private LanviRaMenuSelection? _pendingMenuSelection;
        /// <summary>
        /// Set first thing in OnClosed. Async continuations and queued dispatcher work check it so
        /// they do nothing after the window has closed.
        /// </summary>
        private bool _isClosed;
        public bool IsModalDialogOpen => _isModalDialogOpen;

        /// <summary>
        /// These icons are dependency properties, so XAML bindings to them refresh when
        /// LoadTitleIcons replaces the images after a theme switch.
        /// </summary>
        public static readonly DependencyProperty TitleIconSourceProperty =
            DependencyProperty.Register(
                nameof(TitleIconSource),
                typeof(ImageSource),
                typeof(LanviRaWindow));

        public static readonly DependencyProperty BackArrowIconSourceProperty =
            DependencyProperty.Register(
                nameof(BackArrowIconSource),
                typeof(ImageSource),
                typeof(LanviRaWindow));

        public static readonly DependencyProperty HelpIconSourceProperty =
            DependencyProperty.Register(
                nameof(HelpIconSource),
                typeof(ImageSource),
                typeof(LanviRaWindow));

        /// <summary>
        /// The default is an empty string, so the getter's cast to string gives a non-null value
        /// before any device page has been opened.
        /// </summary>
        public static readonly DependencyProperty DevicePageDeviceNameProperty =
            DependencyProperty.Register(
                nameof(DevicePageDeviceName),
                typeof(string),
                typeof(LanviRaWindow),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DevicePageIconSourceProperty =
            DependencyProperty.Register(
                nameof(DevicePageIconSource),
                typeof(ImageSource),
                typeof(LanviRaWindow));

        public ImageSource? TitleIconSource
        {
            get => (ImageSource?)GetValue(TitleIconSourceProperty);
            set => SetValue(TitleIconSourceProperty, value);
        }

        public ImageSource? BackArrowIconSource
        {
            get => (ImageSource?)GetValue(BackArrowIconSourceProperty);
            set => SetValue(BackArrowIconSourceProperty, value);
        }

        public ImageSource? HelpIconSource
        {
            get => (ImageSource?)GetValue(HelpIconSourceProperty);
            set => SetValue(HelpIconSourceProperty, value);
        }

        public string DevicePageDeviceName
        {
            get => (string)GetValue(DevicePageDeviceNameProperty);
            set => SetValue(DevicePageDeviceNameProperty, value);
        }

        public ImageSource? DevicePageIconSource
        {
            get => (ImageSource?)GetValue(DevicePageIconSourceProperty);
            set => SetValue(DevicePageIconSourceProperty, value);
        }

        /// <summary>
        /// InitializeComponent must run before LoadTitleIcons, which assigns Source on the named
        /// help images created by the XAML.
        /// </summary>
        public LanviRaWindow()
        {
            InitializeComponent();

            _viewModel = new LanviRaViewModel();
            DataContext = _viewModel;
            // The view model can raise these events before the window is loaded. Each handler
            // checks its own preconditions instead of relying on load order.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.CurrentDeviceRemoved += OnCurrentDeviceRemoved;
            _viewModel.DeviceListChanged += OnDeviceListChanged;

            LoadTitleIcons(Themes.ThemeManager.Instance.IsDark);

            Loaded += OnLoaded;
            Closed += OnClosed;
            Themes.ThemeManager.Instance.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Returns false when a modal dialog blocks the window or the view model rejects the path.
        /// Otherwise it starts a send to any pending device without waiting for it.
        /// </summary>
        public bool SetSelectedFile(string filePath)
        {
            if (IsModalDialogOpen)
            {
                _log.Info("SetSelectedFile ignored because a modal dialog is blocking the LanviRa window");
                return false;
            }

            if (!_viewModel.ReplaceSelectedFile(filePath))
            {
                return false;
            }

            // This call is not awaited. SendPendingDeviceAsync returns at once if no device target
            // is pending, so without a target the call only replaces the selection.
            _ = SendPendingDeviceAsync();
            return true;
        }

        public bool SetSelectedFileForDevice(string filePath, string deviceId)
        {
            // The device id format is checked before the modal-dialog check, so a malformed id is
            // always logged as a warning.
            if (!LanviRaProtocol.TryParseRpcDeviceId(deviceId, out _))
            {
                _log.Warn("SetSelectedFileForDevice ignored because device id is invalid: device=" + AppLog.MaskDeviceId(deviceId));
                return false;
            }

            if (IsModalDialogOpen)
            {
                _log.Info("SetSelectedFileForDevice ignored because a modal dialog is blocking the LanviRa window");
                return false;
            }

            if (!_viewModel.ReplaceSelectedFile(filePath))
            {
                return false;
            }

            // If the device is not in the current list, TrySetDeviceTarget still stores a
            // placeholder target. The send that follows then sets the waiting flag, and a later
            // scan result can complete it.
            TrySetDeviceTarget(deviceId);
            _ = SendPendingDeviceAsync();
            return true;
        }

        public bool SetSelectedFiles(IReadOnlyList<string>? filePaths)
        {
            // A null list is refused outright. An empty list is passed to the view model, which
            // decides whether to accept it.
            if (filePaths is null)
            {
                _log.Warn("SetSelectedFiles ignored because the file path list is null");
                return false;
            }

            if (IsModalDialogOpen)
            {
                _log.Info("SetSelectedFiles ignored because a modal dialog is blocking the LanviRa window");
                return false;
            }

            if (!_viewModel.ReplaceSelectedFiles(filePaths))
            {
                return false;
            }

            // An explicit file list replaces any queued menu selection. Dropping the queued one
            // here stops ApplyPendingMenuSelection from swapping these files out later.
            _pendingMenuSelection = null;
            _ = SendPendingDeviceAsync();
            return true;
        }

        public bool SetSelectedFilesForDevice(IReadOnlyList<string>? filePaths, string deviceId)
        {
            if (filePaths is null)
            {
                _log.Warn("SetSelectedFilesForDevice ignored because the file path list is null");
                return false;
            }

            if (!LanviRaProtocol.TryParseRpcDeviceId(deviceId, out _))
            {
                _log.Warn("SetSelectedFilesForDevice ignored because device id is invalid: device=" + AppLog.MaskDeviceId(deviceId));
                return false;
            }

            if (IsModalDialogOpen)
            {
                _log.Info("SetSelectedFilesForDevice ignored because a modal dialog is blocking the LanviRa window");
                return false;
            }

            if (!_viewModel.ReplaceSelectedFiles(filePaths))
            {
                return false;
            }

            TrySetDeviceTarget(deviceId);
            _ = SendPendingDeviceAsync();
            return true;
        }

        /// <summary>
        /// Returns true when the selection is queued, even though it has not been applied yet.
        /// Returns false only on a closed window or when the view model rejects an immediate
        /// selection.
        /// </summary>
        public bool SetMenuSelection(LanviRaMenuSelection selection)
        {
            if (_isClosed)
            {
                return false;
            }

            if (IsModalDialogOpen || _viewModel.IsTransferring)
            {
                // Only the newest queued selection survives. It is applied by
                // ApplyPendingMenuSelection when the file dialog or the cancel dialog closes, or
                // when IsTransferring turns false.
                _pendingMenuSelection = selection;
                _log.Info($"Menu selection queued: modal={IsModalDialogOpen}, transferring={_viewModel.IsTransferring}, " +
                    $"fileCount={selection.FileCount}");
                return true;
            }

            return ApplyMenuSelection(selection);
        }

        /// <summary>
        /// Returns to the home page first. That leaves the device page and clears the pending
        /// device target, so the new selection starts with no device queued for a send.
        /// </summary>
        private bool ApplyMenuSelection(LanviRaMenuSelection selection)
        {
            ShowHomePageForExternalSelection();
            return _viewModel.ReplaceMenuSelection(selection);
        }

        private void ApplyPendingMenuSelection()
        {
            // Does nothing unless the window is open, no dialog is showing, no transfer is running
            // and something is queued. The slot is emptied before the selection is applied, so it
            // is used exactly once.
            if (_isClosed || IsModalDialogOpen || _viewModel.IsTransferring || _pendingMenuSelection is not { } selection)
            {
                return;
            }

            _pendingMenuSelection = null;
            ApplyMenuSelection(selection);
        }

        /// <summary>
        /// The view model may raise PropertyChanged off the UI thread. Each branch moves its work
        /// to the dispatcher, or runs it directly when already on the dispatcher thread.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(LanviRaViewModel.ExceptionState)
                or nameof(LanviRaViewModel.ShowExceptionPage)
                or nameof(LanviRaViewModel.ShowExceptionActionButton))
            {
                if (Dispatcher.CheckAccess())
                {
                    UpdateExceptionPageVisuals();
                }
                else
                {
                    Dispatcher.BeginInvoke(UpdateExceptionPageVisuals);
                }
            }

            if (e.PropertyName == nameof(LanviRaViewModel.IsTransferring) &&
                !_viewModel.IsTransferring &&
                _pendingMenuSelection is not null)
            {
                // Deferred with BeginInvoke, so the queued selection is applied after this
                // property-change notification has finished being handled.
                Dispatcher.BeginInvoke(ApplyPendingMenuSelection);
            }

            if (e.PropertyName == nameof(LanviRaViewModel.IsScanning) && !_viewModel.IsScanning)
            {
                // The end of a scan is a retry point. With retry: true, the send goes ahead only
                // if an earlier attempt was waiting for the device.
                _ = Dispatcher.BeginInvoke(() => SendPendingDeviceAsync(retry: true));
            }
        }

        private void OnDeviceListChanged(object? sender, EventArgs e)
        {
            // A new or changed device list may now contain the device a postponed send was waiting
            // for. As with scan completion, only a waiting send is retried.
            _ = SendPendingDeviceAsync(retry: true);
        }

        private void ShowHomePageForExternalSelection()
        {
            // LeaveDevicePage is called only when the device page is actually showing, so the view
            // model is not told to leave a page it is not on.
            if (DevicePage.Visibility == Visibility.Visible)
            {
                _viewModel.LeaveDevicePage();
            }

            HelpPage.Visibility = Visibility.Collapsed;
            DevicePage.Visibility = Visibility.Collapsed;
            MainContentScrollViewer.Visibility = Visibility.Visible;
            // Runs after DevicePage and HelpPage are collapsed, so it sees the home page. If an
            // exception state is active, it hides MainContentScrollViewer again and shows the
            // exception page instead.
            UpdateExceptionPageVisuals();
            DeviceTitleContent.Visibility = Visibility.Collapsed;
            HelpTitleContent.Visibility = Visibility.Collapsed;
            MainTitleContent.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Visible;
            Title = Strings.LanviRa_WindowTitle;
            // Clearing both fields cancels any postponed send, so later scans or device-list
            // changes cannot send to the previous device.
            _pendingDeviceTarget = null;
            _waitingForDeviceTarget = false;
        }

        /// <summary>
        /// For an unknown id, this stores a placeholder that uses the raw id as both id and display
        /// name with the "Phone" icon key, does not open the device page, and returns false. For a
        /// known id, it stores the resolved values, which may differ from the input id, and opens
        /// the page.
        /// </summary>
        private bool TrySetDeviceTarget(string deviceId)
        {
            if (!_viewModel.TryGetDeviceTarget(deviceId, out var resolvedDeviceId, out var deviceName, out var iconKey))
            {
                _pendingDeviceTarget = new PendingDeviceTarget(deviceId, deviceId, "Phone");
                return false;
            }

            var target = new PendingDeviceTarget(resolvedDeviceId, deviceName, iconKey);
            _pendingDeviceTarget = target;
            OpenDevicePage(target);
            return true;
        }

        private void OnCurrentDeviceRemoved(object? sender, EventArgs e)
        {
            // The event can be raised off the UI thread, so the handler re-posts itself to the
            // dispatcher before touching any elements.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => OnCurrentDeviceRemoved(sender, e));
                return;
            }

            ShowHomePageForExternalSelection();
            _log.Info("Current LanviRa device was removed; returned to home page");
        }


        /// <summary>
        /// The title icon is the same for both themes. The back arrow, the help icon and the three
        /// help images come from the Dark or Light folder. Any image whose path is null or whose
        /// file is missing becomes null, and no load is attempted.
        /// </summary>
        private void LoadTitleIcons(bool isDark)
        {
            // 加载 SVG 图标
            var titleIconPath = SvgIconConverter.GetLanviraIconPath("lanvira-borderless.svg");
            TitleIconSource = titleIconPath is null ? null : SvgIconConverter.LoadFromPath(titleIconPath);

            // 加载主题适配的图标 - 直接使用固定的主题路径
            var theme = isDark ? "Dark" : "Light";
            var backArrowPath = SvgIconConverter.GetIconPath("general-arrow-left.svg", theme);
            BackArrowIconSource = File.Exists(backArrowPath) ? SvgIconConverter.LoadFromPath(backArrowPath) : null;

            // 加载主题适配的帮助图标
            var helpIconPath = Path.Combine(
                AppContext.BaseDirectory,
                "ControlCenter",
                "Assets",
                "lanvira",
                theme,
                "home-help.svg");
            HelpIconSource = File.Exists(helpIconPath) ? SvgIconConverter.LoadFromPath(helpIconPath) : null;

            // 加载帮助页面说明图标（主题适配）
            HelpReceiveImage.Source = LoadThemedHelpImage(theme, "help-receive.svg");
            HelpSendImage.Source = LoadThemedHelpImage(theme, "help-send.svg");
            HelpNfcImage.Source = LoadThemedHelpImage(theme, "help-nfc.svg");
        }

        /// <summary>
        /// Builds the path as application base directory, then the assets folders, then the theme
        /// folder, then fileName. For example, theme "Light" with "help-send.svg" resolves inside
        /// the Light folder. Returns null when the file is absent.
        /// </summary>
        private static ImageSource? LoadThemedHelpImage(string theme, string fileName)
        {
            var path = Path.Combine(
                AppContext.BaseDirectory,
                "ControlCenter",
                "Assets",
                "lanvira",
                theme,
                fileName);

            if (!File.Exists(path))
            {
                return null;
            }

            return SvgIconConverter.LoadFromPath(path);
        }

        /// <summary>
        /// The exception page appears only on the home page and only with a state other than None.
        /// Every other case hides it and resets the illustration, so no stale image carries over to
        /// the next state.
        /// </summary>
        private void UpdateExceptionPageVisuals()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(UpdateExceptionPageVisuals);
                return;
            }

            var state = _viewModel.ExceptionState;
            var isHomePage = DevicePage.Visibility != Visibility.Visible
                && HelpPage.Visibility != Visibility.Visible;
            _log.Info($"UpdateExceptionPageVisuals: state={state}, isHomePage={isHomePage}, " +
                $"DevicePage={DevicePage.Visibility}, HelpPage={HelpPage.Visibility}");

            if (!isHomePage || state == LanviRaExceptionState.None)
            {
                ExceptionPage.Visibility = Visibility.Collapsed;
                ExceptionStateControl.IllustrationMode = PageStateIllustrationMode.Image;
                ExceptionStateControl.IllustrationSource = null;
                // Off the home page, the device or help page owns the content area, so the main
                // list is restored only on the home page.
                if (isHomePage)
                {
                    MainContentScrollViewer.Visibility = Visibility.Visible;
                }
                return;
            }

            MainContentScrollViewer.Visibility = Visibility.Collapsed;
            // The Searching state uses the control's animated mode and has no image file. It gets
            // a 256 pixel illustration and larger margins. The other states show a static 214
            // pixel image.
            var isSearching = state == LanviRaExceptionState.Searching;
            ExceptionStateControl.IllustrationMode = isSearching
                ? PageStateIllustrationMode.Searching
                : PageStateIllustrationMode.Image;
            // ServiceDisconnected and FeatureDisabled share one illustration. Searching and any
            // other state map to null, which leaves IllustrationSource empty.
            var illustrationFileName = state switch
            {
                LanviRaExceptionState.ServiceDisconnected => "lanvira_exception_discovery_off.svg",
                LanviRaExceptionState.FeatureDisabled => "lanvira_exception_discovery_off.svg",
                LanviRaExceptionState.RadioOff => "lanvira_exception_radio_off.svg",
                _ => null
            };
            var illustrationPath = illustrationFileName is null
                ? null
                : SvgIconConverter.GetLanviraIconPath(illustrationFileName);
            // A missing illustration file gives a null source instead of an exception, so the page
            // still shows its title and description.
            ExceptionStateControl.IllustrationSource = illustrationPath is not null && File.Exists(illustrationPath)
                ? SvgIconConverter.LoadFromPath(illustrationPath)
                : null;
            // 插画位于第一个 RowDefinition.*，使用 Margin.Top 增加插画区实际可用高度
            // 对无动态效果图片（214×214）：顶部增加 55px，保证插画到标题保持稳定距离
            // 对动态搜索图（256×256）：顶部增加 77px，进一步预留上下空间
            ExceptionStateControl.Margin = isSearching
                ? new Thickness(0, 77, 0, 0)
                : new Thickness(0, 55, 0, 0);
            // The illustration area stays 256 by 256 in every state. Only the image and its glow
            // drop to 214 for static states.
            ExceptionStateControl.IllustrationAreaWidth = 256;
            ExceptionStateControl.IllustrationAreaHeight = 256;
            ExceptionStateControl.IllustrationWidth = isSearching ? 256 : 214;
            ExceptionStateControl.IllustrationHeight = isSearching ? 256 : 214;
            ExceptionStateControl.GlowWidth = isSearching ? 256 : 214;
            ExceptionStateControl.GlowHeight = isSearching ? 256 : 214;
            ExceptionStateControl.GlowOpacity = isSearching ? 0.18 : 0.2;
            ExceptionStateControl.TitleMargin = isSearching
                ? new Thickness(0, 35, 0, 0)
                : new Thickness(0, 12, 0, 0);
            ExceptionStateControl.DescriptionMargin = new Thickness(0, 4, 0, 0);
            ExceptionStateControl.ActionButtonMargin = new Thickness(0, 14, 0, 0);
            ExceptionStateControl.Title = state switch
            {
                LanviRaExceptionState.ServiceDisconnected => Strings.LanviRa_ServiceDisconnected,
                LanviRaExceptionState.FeatureDisabled => Strings.LanviRa_FeatureDisabled,
                LanviRaExceptionState.RadioOff => Strings.LanviRa_BluetoothWifiOff,
                LanviRaExceptionState.Searching => Strings.LanviRa_SearchingDevices,
                _ => string.Empty
            };
            ExceptionStateControl.Description = state switch
            {
                LanviRaExceptionState.ServiceDisconnected => Strings.LanviRa_ServiceDisconnectedHint,
                LanviRaExceptionState.FeatureDisabled => Strings.LanviRa_FeatureDisabledHint,
                LanviRaExceptionState.RadioOff => Strings.LanviRa_BluetoothWifiOffHint,
                LanviRaExceptionState.Searching => Strings.LanviRa_SearchHint,
                _ => string.Empty
            };
            ExceptionStateControl.ActionText = Strings.LanviRa_EnableNow;
            // The action button follows the view model's flag. The inline "cannot find device"
            // link appears only for FeatureDisabled and Searching.
            ExceptionStateControl.ShowActionButton = _viewModel.ShowExceptionActionButton;
            ExceptionStateControl.InlineActionText = Strings.LanviRa_CannotFindDevice;
            ExceptionStateControl.InlineActionUnderlineEnabled = false;
            ExceptionStateControl.ShowInlineAction =
                state is LanviRaExceptionState.FeatureDisabled or LanviRaExceptionState.Searching;
            // Re-enabled every time the page is rebuilt, so the button is clickable again after
            // OnExceptionActionClick finishes.
            ExceptionStateControl.IsActionEnabled = true;
            ExceptionPage.Visibility = Visibility.Visible;
        }

        private async void OnExceptionActionClick(object sender, RoutedEventArgs e)
        {
            // Ignored while a scan is running or when the button is hidden, so one recovery cannot
            // start on top of another.
            if (!_viewModel.ShowExceptionActionButton || _viewModel.IsScanning)
            {
                return;
            }

            // Disabling the button stops repeat clicks while recovery is awaited.
            ExceptionStateControl.IsActionEnabled = false;

            try
            {
                await _viewModel.RecoverExceptionStateAsync();
            }
            catch (Exception ex)
            {
                _log.Warn("LanviRa exception recovery failed: " + ex.GetType().Name + ": " +
                          AppLog.MaskMessage(ex.Message));
            }
            finally
            {
                ExceptionStateControl.IsActionEnabled = true;
                // Re-reads ExceptionState so the page shows the result, whether recovery succeeded
                // or threw.
                UpdateExceptionPageVisuals();
            }
        }

        private void OnExceptionHelpClick(object sender, RoutedEventArgs e)
        {
            OnHelpClick(sender, e);
        }

        private void OnThemeChanged(bool isDark)
        {
            // ThemeChanged can fire off the UI thread. The handler re-posts itself with the same
            // isDark value before reloading images.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => OnThemeChanged(isDark));
                return;
            }
            ApplyWindowTheme(isDark);
        }

        private void ApplyWindowTheme(bool isDark)
        {
            LoadTitleIcons(isDark);
        }

        /// <summary>
        /// Does work only when a device target was set before the window finished loading. After
        /// the shared scan, it re-resolves that target so the device page opens with current
        /// details.
        /// </summary>
        internal async Task PrepareInitialPageAsync()
        {
            if (_pendingDeviceTarget is null)
            {
                return;
            }

            // The ??= shares one scan task with OnLoaded. Whichever caller runs first starts the
            // scan, and the other awaits the same task.
            await (_initialScanTask ??= _viewModel.StartScanAsync());
            // The window may close, an exception state may appear or the target may be cleared
            // while the scan runs. Each of these stops the page from opening.
            if (_isClosed || _viewModel.ExceptionState != LanviRaExceptionState.None || _pendingDeviceTarget is not { } target)
            {
                return;
            }

            TrySetDeviceTarget(target.DeviceId);
        }

        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            _log.Info("LanviRa window opened");
            // 启动设备扫描
            await (_initialScanTask ??= _viewModel.StartScanAsync());
            // A send requested before the window loaded was postponed because IsLoaded was false.
            // This retry completes it once the initial scan is done.
            await SendPendingDeviceAsync(retry: true);
        }

        private async void OnClosed(object? sender, EventArgs e)
        {
            // Set before anything else, so pending continuations such as queued sends, menu
            // selections and PrepareInitialPageAsync see the window as closed.
            _isClosed = true;
            _deviceBallClickTimer?.Stop();
            _pendingDeviceClick = null;
            _pendingMenuSelection = null;
            _pendingDeviceTarget = null;
            _waitingForDeviceTarget = false;
            // Handlers are unhooked before the scan is awaited, so events raised while it stops do
            // not reach the closed window.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.CurrentDeviceRemoved -= OnCurrentDeviceRemoved;
            _viewModel.DeviceListChanged -= OnDeviceListChanged;
            Themes.ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
            _log.Info("LanviRa window closed");
            await _viewModel.StopScanAsync();
            // The view model is disposed only after StopScanAsync completes, so the scan is not
            // torn down while it is still stopping.
            _viewModel.Dispose();
        }

        /// <summary>
        /// DevicePage is left as it is under the help page. OnHelpBackClick reads its visibility to
        /// decide whether to return to the device page or the home page.
        /// </summary>
        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            // 显示帮助页面
            ExceptionPage.Visibility = Visibility.Collapsed;
            HelpPage.Visibility = Visibility.Visible;
            MainTitleContent.Visibility = Visibility.Collapsed;
            DeviceTitleContent.Visibility = Visibility.Collapsed;
            HelpTitleContent.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Collapsed;
            Title = Strings.LanviRa_HelpTitle;
            HelpScrollViewer.ScrollToTop();

            // NFC 文案按设备型号能力动态控制：不支持 NFC 的设备保留发送/接收说明，仅隐藏 NFC 段
            HelpNfcSection.Visibility = IsCurrentDeviceNfcSupported()
                ? Visibility.Visible
                : Visibility.Collapsed;
            _log.Info($"LanviRa help page opened, NfcSection visible={HelpNfcSection.Visibility}");
        }

        /// <summary>
        /// The model can be null when no source supplies it. In that case the log shows an empty
        /// masked model, and the result is whatever DeviceModelConfig returns for null.
        /// </summary>
        private static bool IsCurrentDeviceNfcSupported()
        {
            var model = GetCurrentPcModel();
            var supported = DeviceModelConfig.IsNfcShareSupported(model);
            AppLogger logger = _log;
            logger.Info($"NFC support check: model={AppLog.MaskMessage(model ?? string.Empty)}, supported={supported}");
            return supported;
        }

        /// <summary>
        /// Takes the first non-blank value from three sources in order: an environment variable,
        /// then the Model value under a local-machine registry key opened read-only, then
        /// PerformanceModeModelProvider.CurrentModel. Each value is trimmed. Any exception is
        /// logged and yields null.
        /// </summary>
        private static string? GetCurrentPcModel()
        {
            try
            {
                var environmentModel = Environment.GetEnvironmentVariable("BRATELIX_PC_MODEL");
                // A blank or whitespace-only value in either of the first two sources falls
                // through to the next source instead of being returned.
                if (!string.IsNullOrWhiteSpace(environmentModel))
                {
                    return environmentModel.Trim();
                }

                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Bratelix\PCManager", false);
                if (key?.GetValue("Model") is string registryModel &&
                    !string.IsNullOrWhiteSpace(registryModel))
                {
                    return registryModel.Trim();
                }

                return PerformanceModeModelProvider.CurrentModel?.Trim();
            }
            catch (Exception ex)
            {
                _log.Warn("Read PC model for NFC failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
                return null;
            }
        }

        private void OnHelpBackClick(object sender, RoutedEventArgs e)
        {
            // 恢复主界面
            HelpPage.Visibility = Visibility.Collapsed;
            HelpTitleContent.Visibility = Visibility.Collapsed;
            // Returns to whichever page lay under the help page. DeviceTitleContent copies
            // DevicePage's visibility, and the home title shows only when the device page is
            // hidden.
            MainTitleContent.Visibility = DevicePage.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            DeviceTitleContent.Visibility = DevicePage.Visibility;
            HelpButton.Visibility = Visibility.Visible;
            Title = DevicePage.Visibility == Visibility.Visible ? Strings.LanviRa_TransferListTitle : Strings.LanviRa_WindowTitle;
            // On the home page, this decides again whether the exception page or the main list
            // should show, since OnHelpClick hid the exception page.
            UpdateExceptionPageVisuals();
            _log.Info("LanviRa help page closed");
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Closing through SystemCommands raises Closed as usual, so OnClosed's cleanup still
            // runs.
            SystemCommands.CloseWindow(this);
        }

        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left button is down, so the
            // call is guarded by this check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnSelectFileClick(object sender, MouseButtonEventArgs e)
        {
            OpenFileSelector();
        }

        public void OpenFileSelector()
        {
            // 创建文件选择对话框
            var dialog = new OpenFileDialog
            {
                Title = Strings.LanviRa_SelectFileToSend,
                Filter = Strings.LanviRa_AllFiles,
                Multiselect = true
            };

            // ShowDialog blocks until the picker closes. The flag is cleared in finally, so it
            // cannot stay set if the dialog throws.
            _isModalDialogOpen = true;
            bool? result;
            try
            {
                result = dialog.ShowDialog();
            }
            finally
            {
                _isModalDialogOpen = false;
            }

            try
            {
                if (result == true)
                {
                    // Files picked here replace any menu selection that arrived while the dialog
                    // was open. The queued one is dropped before the finally block would apply it.
                    _pendingMenuSelection = null;
                    var filePaths = dialog.FileNames;
                    // With result true, FileNames holds at least one path. For example, picking
                    // three files logs count=3 and the masked name of the first.
                    _log.Info($"Files selected: count={filePaths.Length}, first={AppLog.MaskPath(Path.GetFileName(filePaths[0]))}");
                    _viewModel.SetSelectedFiles(filePaths);
                    _ = SendPendingDeviceAsync();
                }
                else
                {
                    // Cancelling leaves the current selection and page unchanged.
                    _log.Info("File selection cancelled; device page remains open");
                }
            }
            finally
            {
                // Runs on both paths, so a menu selection queued during the dialog is applied
                // after a cancel.
                ApplyPendingMenuSelection();
            }
        }

        #region 拖拽功能

        private void OnFileDragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect. Handled is set in both branches so the effect
            // chosen here is not overridden.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        private void OnFileDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // A null or empty drop payload is ignored, and the current selection stays as it
                // is.
                if (files is not null && files.Length > 0)
                {
                    _log.Info($"Files dropped: count={files.Length}, first={AppLog.MaskPath(Path.GetFileName(files[0]))}");
                    _viewModel.SetSelectedFiles(files);
                    _ = SendPendingDeviceAsync();
                }
            }
        }

        private void OnDevicePageFileDragOver(object sender, DragEventArgs e)
        {
            // Outside the device page's drop area, the drag shows no-drop and is marked handled,
            // so the window-level handler cannot accept it.
            if (!IsInsideDevicePageFileDropArea(e))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            OnFileDragOver(sender, e);
        }

        private void OnDevicePageFileDrop(object sender, DragEventArgs e)
        {
            if (!IsInsideDevicePageFileDropArea(e))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            OnFileDrop(sender, e);
            // OnFileDrop leaves Handled unset, so it is set here to stop the drop routing any
            // further.
            e.Handled = true;
        }

        /// <summary>
        /// Converts the drag position into the drop area's coordinates and tests it against
        /// inclusive bounds. For a 300 by 200 area, the point (300, 200) counts as inside and (-1,
        /// 10) as outside.
        /// </summary>
        private bool IsInsideDevicePageFileDropArea(DragEventArgs e)
        {
            var position = e.GetPosition(DevicePageFileDropArea);
            return position.X >= 0 &&
                   position.Y >= 0 &&
                   position.X <= DevicePageFileDropArea.ActualWidth &&
                   position.Y <= DevicePageFileDropArea.ActualHeight;
        }

        private async void OnMyDeviceClick(object sender, MouseButtonEventArgs e)
        {
            // The group label passed on here is used only for logging.
            if (sender is FrameworkElement element && element.DataContext is LanviRaMyDeviceViewModel device)
            {
                await HandleDeviceMouseDownAsync(
                    device.DeviceId,
                    device.Name,
                    device.IconKey,
                    Strings.LanviRa_MyDevicesGroup,
                    device.IsSending,
                    e);
            }
        }

        private async void OnOtherDeviceClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is LanviRaDeviceViewModel device)
            {
                await HandleDeviceMouseDownAsync(
                    device.DeviceId,
                    device.Name,
                    device.IconKey,
                    Strings.LanviRa_OtherDevicesGroup,
                    device.IsSending,
                    e);
            }
        }

        /// <summary>
        /// A press with ClickCount 2 or more cancels any held click. It opens a confirm-cancel
        /// dialog when this device is the running send target, and otherwise opens the device at
        /// once. A single press is held for DeviceBallDoubleClickDelay so a second press can turn
        /// it into a double click.
        /// </summary>
        private async Task HandleDeviceMouseDownAsync(
            string deviceId,
            string deviceName,
            string deviceIconKey,
            string deviceGroup,
            bool isSendingTarget,
            MouseButtonEventArgs e)
        {
            // Marked handled first, so the press does not reach the title-bar drag or other
            // handlers under the device ball.
            e.Handled = true;
            var target = new PendingDeviceTarget(deviceId, deviceName, deviceIconKey);

            if (e.ClickCount >= 2)
            {
                _deviceBallClickTimer?.Stop();
                _pendingDeviceClick = null;

                if (_viewModel.IsTransferring && isSendingTarget)
                {
                    await ConfirmCancelTransferAsync(deviceName);
                    return;
                }

                await HandleDeviceClickAsync(deviceId, deviceName, deviceIconKey, deviceGroup);
                return;
            }

            // Example: click device A, then device B within 300 ms. A's held click runs at once
            // and opens A's page, and B is then held until its own timer tick.
            if (_pendingDeviceClick is { } pending && pending.Target.DeviceId != deviceId)
            {
                _deviceBallClickTimer?.Stop();
                _pendingDeviceClick = null;
                await HandleDeviceClickAsync(
                    pending.Target.DeviceId,
                    pending.Target.Name,
                    pending.Target.IconKey,
                    pending.DeviceGroup);
            }

            _pendingDeviceClick = new PendingDeviceClick(target, deviceGroup);
            // The timer is created only once. Removing the handler before adding it keeps exactly
            // one Tick subscription, however many clicks arrive.
            _deviceBallClickTimer ??= new DispatcherTimer
            {
                Interval = DeviceBallDoubleClickDelay
            };
            // Stop followed by Start restarts the full interval from this click.
            _deviceBallClickTimer.Stop();
            _deviceBallClickTimer.Tick -= OnDeviceBallClickTimerTick;
            _deviceBallClickTimer.Tick += OnDeviceBallClickTimerTick;
            _deviceBallClickTimer.Start();
        }

        private async void OnDeviceBallClickTimerTick(object? sender, EventArgs e)
        {
            // The timer acts as a one-shot. It stops itself, and the held click is taken and
            // cleared before the await, so a click arriving during the await starts fresh.
            _deviceBallClickTimer?.Stop();
            var pending = _pendingDeviceClick;
            _pendingDeviceClick = null;
            if (pending is null)
            {
                return;
            }

            await HandleDeviceClickAsync(
                pending.Target.DeviceId,
                pending.Target.Name,
                pending.Target.IconKey,
                pending.DeviceGroup);
        }

        private async Task HandleDeviceClickAsync(string deviceId, string deviceName, string deviceIconKey, string deviceGroup)
        {
            // The target is stored before the page opens, so SendPendingDeviceAsync and later
            // retries send to this device.
            var target = new PendingDeviceTarget(deviceId, deviceName, deviceIconKey);
            _pendingDeviceTarget = target;
            OpenDevicePage(target);

            if (_viewModel.HasSelectedFile)
            {
                _log.Info($"Device ball clicked with selected file: group={deviceGroup}, device={deviceName}; device page transfer list opened");
                await SendPendingDeviceAsync();
            }
            else
            {
                _log.Info($"Device ball clicked without selected file: group={deviceGroup}, device={deviceName}; empty device page opened");
            }
        }

        /// <summary>
        /// The view model is told the target before the page becomes visible, so its transfer list
        /// already belongs to this device when shown.
        /// </summary>
        private void OpenDevicePage(PendingDeviceTarget target)
        {
            DevicePageDeviceName = target.Name;
            DevicePageIconSource = LoadDeviceDetailIcon(target.IconKey);
            _viewModel.SetDevicePageTarget(target.DeviceId);

            HelpPage.Visibility = Visibility.Collapsed;
            MainContentScrollViewer.Visibility = Visibility.Collapsed;
            ExceptionPage.Visibility = Visibility.Collapsed;
            DevicePage.Visibility = Visibility.Visible;
            MainTitleContent.Visibility = Visibility.Collapsed;
            HelpTitleContent.Visibility = Visibility.Collapsed;
            DeviceTitleContent.Visibility = Visibility.Visible;
            // The help button stays visible on the device page. OnHelpBackClick then returns here
            // because DevicePage is still visible.
            HelpButton.Visibility = Visibility.Visible;
            Title = Strings.LanviRa_TransferListTitle;
        }

        /// <summary>
        /// "Pad" and "PC" map to their own files. Any other key, including null or the "Phone"
        /// placeholder, gets the phone icon. The icon is always loaded from the Dark set, whatever
        /// the current theme.
        /// </summary>
        private static ImageSource? LoadDeviceDetailIcon(string? iconKey)
        {
            var iconFileName = iconKey switch
            {
                "Pad" => "pad.svg",
                "PC" => "clipboard_pc_gray.svg",
                _ => "phone.svg"
            };

            var path = SvgIconConverter.GetIconPath(iconFileName, "Dark");
            return File.Exists(path) ? SvgIconConverter.LoadFromPath(path) : null;
        }

        private void OnDevicePageBackClick(object sender, RoutedEventArgs e)
        {
            DevicePage.Visibility = Visibility.Collapsed;
            MainContentScrollViewer.Visibility = Visibility.Visible;
            DeviceTitleContent.Visibility = Visibility.Collapsed;
            HelpTitleContent.Visibility = Visibility.Collapsed;
            MainTitleContent.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Visible;
            Title = Strings.LanviRa_WindowTitle;
            // Clearing the target and the waiting flag ensures a later scan, device-list change or
            // file pick does not send to the device just left.
            _viewModel.LeaveDevicePage();
            _pendingDeviceTarget = null;
            _waitingForDeviceTarget = false;
            _log.Info("LanviRa device page closed");
        }

        private void OnDevicePageSelectFileClick(object sender, MouseButtonEventArgs e)
        {
            // The picker is not offered while a transfer runs, and the click is left unhandled in
            // that case.
            if (_viewModel.IsTransferring)
            {
                return;
            }

            OpenFileSelector();
            e.Handled = true;
        }

        private async void OnDevicePageRemoveFileClick(object sender, RoutedEventArgs e)
        {
            // On a transfer item, the click cancels the item after confirmation if it can be
            // cancelled, or removes it if it can be removed. Otherwise it does nothing. Without an
            // item, it confirms cancelling the whole running transfer, or clears the selection
            // when nothing is transferring.
            if ((sender as FrameworkElement)?.DataContext is LanviRaTransferItemViewModel transferItem)
            {
                if (transferItem.CanCancel)
                {
                    await ConfirmCancelTransferAsync(DevicePageDeviceName, transferItem);
                }
                else if (transferItem.CanRemove)
                {
                    _viewModel.RemoveTransferItem(transferItem);
                }
                return;
            }

            if (_viewModel.IsTransferring)
            {
                await ConfirmCancelTransferAsync(DevicePageDeviceName);
                return;
            }

            _viewModel.ClearSelectedFileCommand.Execute(null);
        }

        #endregion

        /// <summary>
        /// Central send step. Calls with retry: true run only when an earlier call is waiting. Hard
        /// stops (closed window, no target, no files, transfer already running) drop the wait for
        /// good. Soft stops (not loaded, still scanning, exception state, device not in the list)
        /// set the wait again for the next retry point.
        /// </summary>
        private async Task SendPendingDeviceAsync(bool retry = false)
        {
            if (retry && !_waitingForDeviceTarget)
            {
                return;
            }

            // Cleared before any checks, so the wait persists only if the soft-stop branch below
            // sets it again.
            _waitingForDeviceTarget = false;
            if (_isClosed || _pendingDeviceTarget is not { } target ||
                !_viewModel.HasSelectedFile || _viewModel.IsTransferring)
            {
                return;
            }

            try
            {
                if (!IsLoaded || _viewModel.IsScanning ||
                    _viewModel.ExceptionState != LanviRaExceptionState.None ||
                    !_viewModel.TryGetDeviceTarget(target.DeviceId, out var currentDeviceId, out var currentName, out var currentIconKey))
                {
                    _waitingForDeviceTarget = true;
                    // Only the first attempt logs. Repeated retries on each scan end or list
                    // change add no further log lines.
                    if (!retry)
                    {
                        _log.Info("Pending device send waits for device scan: device=" + AppLog.MaskDeviceId(target.DeviceId));
                    }
                    return;
                }

                // Replaces the stored target with current details. For example, a placeholder
                // carrying the raw id as its name becomes the resolved name and icon key.
                target = new PendingDeviceTarget(currentDeviceId, currentName, currentIconKey);
                _pendingDeviceTarget = target;
                OpenDevicePage(target);
                _log.Info("Pending device file selected: device=" + target.Name + "; device page transfer list opened");
                await _viewModel.SendFileToDeviceAsync(target.DeviceId, target.Name, target.IconKey);
            }
            catch (Exception ex)
            {
                _log.Warn("SendPendingDeviceAsync failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
            }
        }

        private async Task ConfirmCancelTransferAsync(string deviceName, LanviRaTransferItemViewModel? transferItem = null)
        {
            _log.Info("Cancel transfer confirmation opened: device=" + deviceName);
            // The dialog receives true only for a receive item. A null item, meaning the whole
            // transfer, passes false.
            var dialog = new LanviRaCancelTransferDialog(transferItem?.Direction == LanviRaTransferDirection.Receive)
            {
                Owner = this
            };
            _isModalDialogOpen = true;
            // The overlay stays visible for exactly as long as the blocking dialog, and finally
            // hides it even if ShowDialog throws.
            ModalOverlay.Visibility = Visibility.Visible;
            bool dialogResult;
            try
            {
                dialogResult = dialog.ShowDialog() == true;
            }
            finally
            {
                ModalOverlay.Visibility = Visibility.Collapsed;
                _isModalDialogOpen = false;
            }

            try
            {
                // A dismissed dialog still reaches the outer finally, so a menu selection queued
                // during the dialog is applied.
                if (!dialogResult)
                {
                    _log.Info("Cancel transfer confirmation dismissed");
                    return;
                }

                if (transferItem is not null)
                {
                    // The transfer may finish while the dialog is open, so whether it can still be
                    // cancelled is checked again after confirmation.
                    if (!_viewModel.CanCancelTransferItem(transferItem))
                    {
                        _log.Info($"Cancel transfer ignored because item already finished: device={deviceName}, taskId={transferItem.TaskId}");
                        return;
                    }

                    var directionName = transferItem.Direction == LanviRaTransferDirection.Send ? "send" : "receive";
                    _log.Info($"Cancel {directionName} transfer confirmed: device={deviceName}, taskId={transferItem.TaskId}");
                    await _viewModel.CancelTransferItemAsync(transferItem);
                }
                else
                {
                    if (!_viewModel.CanCancelCurrentTransfer())
                    {
                        _log.Info("Cancel transfer ignored because task already finished: device=" + deviceName);
                        return;
                    }

                    _log.Info("Cancel transfer confirmed: device=" + deviceName);
                    await _viewModel.CancelTransferAsync();
                }
            }
            finally
            {
                ApplyPendingMenuSelection();
            }
        }

        private void OnCancelTransferClick(object sender, MouseButtonEventArgs e)
        {
            // Runs the view model's cancel command directly, with no confirmation dialog, unlike
            // ConfirmCancelTransferAsync.
            _viewModel.CancelTransferCommand.Execute(null);
        }

        private void OnResetTransferClick(object sender, MouseButtonEventArgs e)
        {
            _viewModel.ResetTransferStateManual();
        }

        /// <summary>
        /// Name is a display name. For an unknown device, TrySetDeviceTarget sets it to the raw id
        /// with icon key "Phone".
        /// </summary>
        private sealed record PendingDeviceTarget(string DeviceId, string Name, string IconKey);

        /// <summary>
        /// DeviceGroup is carried only so the delayed click can log which group it came from.
        /// </summary>
        private sealed record PendingDeviceClick(PendingDeviceTarget Target, string DeviceGroup);
    }
}
