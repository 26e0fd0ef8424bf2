/*
 * Runs a tray-style clipboard window. The window has no taskbar entry and no system frame, and it
 * stays on screen when dragged. Its IsVisibleChanged handler drives the work: showing the window
 * may reset rendering, show a loading spinner and ask the RPC client held by App for the clipboard
 * list off the UI thread, with a 30-second safety timer; hiding it tells the client the list is
 * closed. Sleep resume only sets flags, which the next show uses. Every subscription made in the
 * constructor and SourceInitialized is undone exactly once, on app exit or window close, whichever
 * comes first.
 */
using Microsoft.Win32;
using RenroRix.ControlCenter.Controls;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TalneLin.Controls;
using TalneLin.Helper;
using TalneLin.Interop;
using TalneLin.Models;
using TalneLin.ViewModels;

namespace TalneLin;

/// <summary>
///     MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Shared App.MainViewModel, also used as the DataContext; its Models collection and IsLoading
    /// flag are what the show and hide logic reads and writes.
    /// </summary>
    private MainViewModel viewModel;

    /// <summary>
    /// Size in physical pixels of the part of the window that must stay inside the working area
    /// after a drag.
    /// </summary>
    private const int MinVisiblePixels = 150;
    private const double StartupOffscreenMargin = 100;

    private NativeLoadingIndicator loadingAnim;
    /// <summary>
    /// False until the first IsVisibleChanged has been skipped, or until Loaded sets it for a
    /// non-hidden start, so that the first visibility change does not fetch the clipboard.
    /// </summary>
    private bool firstVisible;
    private bool needRefresh;
    /// <summary>
    /// Volatile because the power-mode handler sets it and the visibility handler on the UI thread
    /// reads and clears it.
    /// </summary>
    private volatile bool needResetRenderMode;
    private bool resourcesDisposed;
    /// <summary>
    /// Cancellation source for the current 30-second loading timeout; it is replaced on every
    /// restart and nulled on disposal.
    /// </summary>
    private CancellationTokenSource _loadingTimeoutCts;
    private IntPtr _windowHandle;
    private HwndSource _hwndSource;
    private const int WM_NCCALCSIZE = 0x0083;

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private void LogDebug(string msg)
    {
        LogHelper.Debug(nameof(MainWindow), msg, nameof(LogDebug));
    }

    public MainWindow()
    {
        // The window is kept out of the taskbar and shares the app-wide view model, so bindings
        // see the same Models instance the rest of the app updates.
        this.InitializeComponent();
        this.ShowInTaskbar = false;
        this.viewModel = App.MainViewModel;
        this.DataContext = this.viewModel;

        // Each handler attached here is detached in DisposeWindowResources; a new subscription
        // added here needs a matching removal there.
        SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        this.SourceInitialized += MainWindow_SourceInitialized;
        this.Loaded += this.MainWindow_Loaded;
        this.IsVisibleChanged += this.MainWindow_IsVisibleChanged;
        //传递DataContext
        this.trayControl.Menu.DataContext = this.trayControl.DataContext = App.NotifyViewModel;
        Application.Current.Exit += this.Current_Exit;
        App.UiThemeChanged += this.OnUiThemeChanged;

        if (this.itemCtrl != null)
        {
            this.itemCtrl.Loaded += this.OnItemsControlLoaded;
            this.itemCtrl.SizeChanged += this.OnItemsControlSizeChanged;
        }
    }

    private void MainWindow_SourceInitialized(object sender, EventArgs e)
    {
        // The HWND first exists at SourceInitialized, so the hook, transparent background and
        // backdrop can only be set up from here on.
        this._windowHandle = new WindowInteropHelper(this).Handle;
        this._hwndSource = HwndSource.FromHwnd(this._windowHandle);
        this._hwndSource?.AddHook(this.WndProc);

        if (this._hwndSource?.CompositionTarget is HwndTarget hwndTarget)
        {
            // A transparent composition background lets the rounded corners and backdrop show
            // through instead of a solid fill.
            hwndTarget.BackgroundColor = Colors.Transparent;
        }

        ClipboardWindowBackdrop.ApplyRoundedCorners(this._windowHandle);
        ClipboardWindowBackdrop.Apply(this._windowHandle, App.IsDarkUiTheme);
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Handling WM_NCCALCSIZE with a nonzero wParam and returning zero makes the client area
        // cover the whole window, which removes the system frame; other messages are left
        // unhandled.
        if (message == WM_NCCALCSIZE && wParam != IntPtr.Zero)
        {
            handled = true;
            return IntPtr.Zero;
        }

        return IntPtr.Zero;
    }

    private void OnUiThemeChanged(bool isDark)
    {
        // Theme changes that arrive before SourceInitialized are ignored; SourceInitialized
        // applies the current App.IsDarkUiTheme anyway.
        if (this._windowHandle != IntPtr.Zero)
        {
            ClipboardWindowBackdrop.Apply(this._windowHandle, isDark);
        }
    }

    /// <summary>
    /// Converts the window rectangle from DIPs to physical pixels with the DPI transform so it can
    /// be compared with the WinForms working area, which is in pixels. Each edge is then pushed
    /// back so at least MinVisiblePixels stay visible. Example at scale 1.5: a 400-DIP window at
    /// Left -600 is 600 px wide with its right edge at -300 px, which is below 0+150, so Left
    /// becomes (150-600)/1.5 = -300 DIP and 150 px remain on screen.
    /// </summary>
    private void ClampToScreenWithMargin()
    {
        var hwnd          = new WindowInteropHelper(this).Handle;
        var workingArea   = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;
        var dpi           = HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        var scaleX        = dpi.M11;
        var scaleY        = dpi.M22;
        var physicalW     = (int)(this.Width * scaleX);
        var physicalH     = (int)(this.Height * scaleY);
        var physicalLeft  = (int)(this.Left * scaleX);
        var physicalTop   = (int)(this.Top * scaleY);
        var physicalRight = physicalLeft + physicalW;
        var physicalBot   = physicalTop + physicalH;
        if (physicalRight < workingArea.Left + MinVisiblePixels)
        {
            this.Left = (workingArea.Left + MinVisiblePixels - physicalW) / scaleX;
        }

        if (physicalLeft > workingArea.Right - MinVisiblePixels)
        {
            this.Left = (workingArea.Right - MinVisiblePixels) / scaleX;
        }

        if (physicalBot < workingArea.Top + MinVisiblePixels)
        {
            this.Top = (workingArea.Top + MinVisiblePixels - physicalH) / scaleY;
        }

        if (physicalTop > workingArea.Bottom - MinVisiblePixels)
        {
            this.Top = (workingArea.Bottom - MinVisiblePixels) / scaleY;
        }
    }

    private void MainWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        LogDebug($"MainWindow_IsVisibleChanged-NewValue:{e.NewValue},OldValue:{e.OldValue}");
        //根据需求是显示还是隐藏进行逻辑处理
        if (!this.firstVisible)
        {
            this.firstVisible = true;
            // 首次不要获取剪切板的信息
            LogDebug("First visible skip");
            return;
        }

        // Show path, in order: reset rendering if a resume happened, show the spinner only when
        // nothing is cached, repaint if one is pending, then request the list at Loaded priority
        // so the window's layout runs first.
        if (e.NewValue is bool b && b)
        {
            //处理显示时需要的逻辑，进行获取剪切板的信息的操作
            //显示
            this.LogUIState("OnVisible");
            // 检查是否需要重设渲染模式
            if (this.needResetRenderMode)
            {
                this.ForceResetRenderMode();
                this.needResetRenderMode = false;
            }

            // When cached models exist, the old list stays on screen without a spinner while fresh
            // data is requested.
            if (this.viewModel.Models.Count == 0)
            {
                // 没有任何缓存时才显示 Loading 动画
                this.AddLoadingIndicator();
                this.viewModel.IsLoading = true;
                LogDebug("Set IsLoading true");
            }
            else
            {
                LogDebug($"Skip loading state, cached models={this.viewModel.Models.Count}");
            }

            // 检查是否需要刷新
            if (this.needRefresh)
            {
                this.RefreshUI();
                this.needRefresh = false;
            }

            // 使用Dispatcher.BeginInvoke确保在UI线程上运行
            this.Dispatcher.BeginInvoke(() =>
            {
                // 检查窗口是否已可见
                if (!this.IsVisible)
                {
                    return;
                }

                this.LogUIState("BeginInvoke-Loaded");
                try
                {
                    // Fire-and-forget on threadpool thread (don't await — ConfigureAwait can switch thread context)
                    LogDebug("Calling SmartShare ShowClipboardListAsync(true)");
                    this.FireAndForgetSmartShare(
                        smartShare => smartShare.ShowClipboardListAsync(true),
                        "ShowClipboardListAsync(true)",
                        clearLoadingOnFailure: true);
                    // Restarted after each show request, so a reply that never arrives cannot
                    // leave the spinner running forever.
                    this.RestartLoadingSafetyTimeout();
                }
                catch (Exception ex)
                {
                    LogHelper.Error("MainWindow_IsVisibleChanged", ex.Message + ex.StackTrace);
                    this.viewModel.IsLoading = false;
                }
            }, DispatcherPriority.Loaded);

            // 在渲染完成后分析UI
            this.Dispatcher.BeginInvoke(() =>
            {
                if (this.IsVisible)
                {
                    this.LogUIState("AfterRender");
                }
            }, DispatcherPriority.Background);
        }
        else
        {
            // Hide path: the spinner is cleared at once, and a failure to send the close notice
            // leaves IsLoading alone because it is already false.
            this.viewModel.IsLoading = false;
            LogDebug("Set IsLoading false");
            this.FireAndForgetSmartShare(
                smartShare => smartShare.ShowClipboardListAsync(false),
                "ShowClipboardListAsync(false)",
                clearLoadingOnFailure: false);
        }
    }

    /// <summary>
    /// Runs the given call on a thread-pool thread and returns immediately. Exceptions are logged
    /// with a masked message and, if asked, clear the spinner through the dispatcher. A false
    /// result is only logged; in that case the safety timeout clears IsLoading. When the client is
    /// null nothing runs, and the spinner is cleared the same way.
    /// </summary>
    private void FireAndForgetSmartShare(
        Func<ISmartShareRpcClient, Task<bool>> action,
        string tag,
        bool clearLoadingOnFailure = false)
    {
        var smartShare = App.SmartShareBusiness;
        if (smartShare == null)
        {
            LogHelper.Warn(nameof(MainWindow), $"{tag} skipped because SmartShareBusiness is null");
            if (clearLoadingOnFailure)
            {
                this.ClearLoadingOnUiThread();
            }
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // ConfigureAwait(false) keeps the continuation off the UI thread, which is why any
                // UI change afterwards has to go through ClearLoadingOnUiThread.
                var result = await action(smartShare).ConfigureAwait(false);
                this.LogDebug($"{tag} result: {result}");
            }
            catch (Exception ex)
            {
                LogHelper.Warn(nameof(MainWindow), $"{tag} failed: {LogHelper.MaskMessage(ex.Message)}");
                if (clearLoadingOnFailure)
                {
                    this.ClearLoadingOnUiThread();
                }
            }
        });
    }

    private void ClearLoadingOnUiThread()
    {
        // Queued on the dispatcher because callers run on pool threads; it only writes IsLoading
        // when it is still true, so a value already cleared is not set again.
        this.Dispatcher.BeginInvoke(() =>
        {
            if (this.viewModel?.IsLoading == true)
            {
                this.viewModel.IsLoading = false;
            }
        });
    }

    private void RestartLoadingSafetyTimeout()
    {
        // The previous timer is cancelled first, so after two shows 10 s apart only the second
        // timer can fire, 30 s after the second show.
        this._loadingTimeoutCts?.Cancel();
        this._loadingTimeoutCts?.Dispose();
        this._loadingTimeoutCts = new CancellationTokenSource();
        var token = this._loadingTimeoutCts.Token;
        Task.Delay(TimeSpan.FromSeconds(30), token).ContinueWith(task =>
        {
            // A cancelled Task.Delay still runs this continuation, with IsCanceled set; returning
            // here is what makes a restart or disposal stop the old timer.
            if (task.IsCanceled) return;
            this.Dispatcher.BeginInvoke(() =>
            {
                if (this.viewModel?.IsLoading == true)
                {
                    this.LogDebug("ShowClipboardListAsync safety timeout (30s)");
                    this.viewModel.IsLoading = false;
                }
            });
        });
    }
    private void LogUIState(string tag)
    {
        // Wrapped in try so a diagnostic failure can never break the visibility handling that
        // calls it.
        try
        {
            // True when the list control is bound to the same Models instance that itemCtrl_Loaded
            // assigned.
            var sameRef = ReferenceEquals(this.itemCtrl?.ItemsSource, this.viewModel?.Models);
            var msg = $"[UIState][{tag}]" +
                      $" IsLoading={this.viewModel?.IsLoading}" +
                      $", Models.Count={this.viewModel?.Models?.Count}" +
                      $", mainGrid.Visibility={this.mainGrid?.Visibility}" +
                      $", mainGrid.ActualHeight={this.mainGrid?.ActualHeight}" +
                      $", itemCtrl.Items.Count={this.itemCtrl?.Items?.Count}" +
                      $", itemCtrl.HasItems={this.itemCtrl?.HasItems}" +
                      $", ItemsSource.SameRef={sameRef}";
            this.LogDebug(msg);
        }
        catch (Exception ex)
        {
            this.LogDebug($"[UIState][{tag}] Exception: {ex.Message}");
        }
    }
    /// <summary>
    /// Resume only records what must happen: a render-mode reset on the next show, and a repaint
    /// now if the window is visible, otherwise on the next show.
    /// </summary>
    private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            //系统从睡眠模式恢复时，重设渲染模式
            this.LogDebug("SystemEvents_PowerModeChanged-Resume");
            this.needResetRenderMode = true;
            //如果窗口可见，重新绘制界面
            if (this.IsVisible)
            {
                this.LogDebug("Window is visible, refreshing UI");
                this.RefreshUI();
            }
            else
            {
                //窗口不可见，设置需要刷新标志，等窗口可见时重绘
                this.LogDebug("Window is not visible, setting needRefresh to true");
                this.needRefresh = true;
            }
        }
    }

    // 强制重设渲染模式的方法
    private void ForceResetRenderMode()
    {
        try
        {
            // The process-wide mode is switched to software now and switched back once queued
            // Render-priority work runs, so the renderer goes through two mode changes after a
            // resume.
            var originalMode = RenderOptions.ProcessRenderMode;
            this.LogDebug($"ForceResetRenderMode current={originalMode}");
            //首次设置渲染模式为仅软件渲染
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            // 在UI线程上恢复原渲染模式
            this.Dispatcher.BeginInvoke(() =>
            {
                RenderOptions.ProcessRenderMode = originalMode;
                this.LogDebug($"ForceResetRenderMode restored to {originalMode}");
            }, DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
            LogHelper.Error($"{nameof(MainWindow)}.{nameof(this.ForceResetRenderMode)}", ex.Message + ex.StackTrace);
        }
    }

    //退出时释放资源
    private void Current_Exit(object sender, ExitEventArgs e)
    {
        this.LogDebug("Current_Exit");

        //释放资源
        this.DisposeWindowResources();
    }
    protected override void OnClosed(EventArgs e)
    {
        this.DisposeWindowResources();
        base.OnClosed(e);
    }
    private void DisposeWindowResources()
    {
        // Both Current_Exit and OnClosed call this; the flag makes the second call a no-op.
        if (this.resourcesDisposed)
        {
            return;
        }

        this.resourcesDisposed = true;
        this.SourceInitialized -= this.MainWindow_SourceInitialized;
        this.Loaded -= this.MainWindow_Loaded;
        this.IsVisibleChanged -= this.MainWindow_IsVisibleChanged;
        SystemEvents.PowerModeChanged -= this.SystemEvents_PowerModeChanged;
        Application.Current.Exit -= this.Current_Exit;
        App.UiThemeChanged -= this.OnUiThemeChanged;
        this._hwndSource?.RemoveHook(this.WndProc);
        this._hwndSource = null;

        if (this.itemCtrl != null)
        {
            this.itemCtrl.Loaded -= this.OnItemsControlLoaded;
            this.itemCtrl.SizeChanged -= this.OnItemsControlSizeChanged;
        }

        this.trayControl.Dispose();

        this._loadingTimeoutCts?.Cancel();
        this._loadingTimeoutCts?.Dispose();
        this._loadingTimeoutCts = null;
    }
    // 修改刷新UI的方法
    private void RefreshUI()
    {
        this.LogDebug(nameof(this.RefreshUI) + " called");
        // Invoke marshals to the UI thread and blocks until the repaint is done, so this also
        // works when the power event arrives on another thread.
        this.Dispatcher.Invoke(new Action(() =>
        {
            // 强制重绘UI
            this.InvalidateVisual();
            this.UpdateLayout();
        }));
    }

    /// <summary>
    /// Places the window fully outside the virtual screen, beyond its top-left corner by its size
    /// plus StartupOffscreenMargin. Example: with VirtualScreenLeft 0 and a width of 400, Left
    /// becomes -500. Max is used because ActualWidth/ActualHeight are still 0 before the first
    /// layout.
    /// </summary>
    internal void PrepareOffscreenStartupPlacement()
    {
        this.WindowStartupLocation = WindowStartupLocation.Manual;
        this.Left = SystemParameters.VirtualScreenLeft - Math.Max(this.ActualWidth, this.Width) - StartupOffscreenMargin;
        this.Top = SystemParameters.VirtualScreenTop - Math.Max(this.ActualHeight, this.Height) - StartupOffscreenMargin;
        this.LogDebug($"PrepareOffscreenStartupPlacement-top:{this.Top},left:{this.Left}");
    }

    internal void PrepareInitialPlacement()
    {
        this.WindowStartupLocation = WindowStartupLocation.Manual;
        this.SetDefaultLocation();
    }

    /// <summary>
    /// Bottom-right corner of the primary work area with a 20-DIP gap; for example, with
    /// WorkArea.Right 1920 and a width of 400, Left is 1500.
    /// </summary>
    private void SetDefaultLocation()
    {
        this.Left = SystemParameters.WorkArea.Right - Math.Max(this.ActualWidth, this.Width) - 20;
        this.Top  = SystemParameters.WorkArea.Bottom - Math.Max(this.ActualHeight, this.Height) - 20;
        this.LogDebug($"SetDefaultLocation-top:{this.Top},left:{this.Left}");
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Collapsed first, and made visible only when the command line lacks --hidden; in that
        // case firstVisible is set so later show events are not skipped.
        this.Visibility = Visibility.Collapsed;
        var args = Environment.GetCommandLineArgs();
        if (!args.Contains("--hidden"))
        {
            this.Visibility = Visibility.Visible;
            this.firstVisible = true;
        }

        WindowExtends.SetNoActive(this);

        App.SetTrayIconVisible();

        this.LogDebug(nameof(this.MainWindow_Loaded));
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // 🔥 如果正在执行粘贴操作,完全忽略鼠标按下事件,避免窗口被遮挡
        if (this.viewModel.IsPasting)
        {
            e.Handled = true;
            this.LogDebug("Window_MouseDown ignored because IsPasting");
            return;
        }

        // 🔥 检查鼠标位置是否在窗口范围内
        var mousePosition = e.GetPosition(this);
        // Presses reported outside the window's own ActualWidth×ActualHeight rectangle are
        // swallowed.
        if (mousePosition.X < 0 || mousePosition.X > this.ActualWidth || mousePosition.Y < 0 || mousePosition.Y > this.ActualHeight)
        {
            e.Handled = true;
            this.LogDebug($"Window_MouseDown ignored - mouse outside window bounds. Position: ({mousePosition.X}, {mousePosition.Y}), Window: {this.ActualWidth}x{this.ActualHeight}");
            return;
        }

        WindowExtends.BringWindowToTopmost(this);

        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try
            {
                // DragMove returns when the button is released, so the clamp runs on the final
                // position.
                this.DragMove();
                this.ClampToScreenWithMargin();
            }
            catch (Exception ex)
            {
                LogHelper.Error(nameof(MainWindow) + "." + nameof(this.Window_MouseDown) + " DragMove", ex.Message + ex.StackTrace);
            }
        }
    }

    private void RadioButton_Click(object sender, RoutedEventArgs e)
    {
        WindowExtends.BringWindowToTopmost(this);
        // 是一个radio button实例
        if (sender is RadioButton radio)
        {
            this.Topmost = true;
            // The item comes from the button's DataContext; only a non-null ClipDataModel reaches
            // PasteCommand.
            var info = radio.DataContext as ClipDataModel;
            this.LogDebug($"RadioButton_Click seqId={info?.SeqId}, titleLen={info?.Title?.Length ?? 0}");

            if (info != null)
            {
                this.viewModel.PasteCommand.Execute(info);
            }

            // Unchecked after each click so no item stays shown as selected.
            radio.IsChecked = false;
        }
    }

    private void Border_MouseDown(object sender, MouseButtonEventArgs e)
    {
        //阻止事件冒泡
        e.Handled = true;
    }

    private void itemCtrl_Loaded(object sender, RoutedEventArgs e)
    {
        this.Dispatcher.Invoke(new Action(() =>
        {
            //将itemCtrl的ItemsSource绑定到ViewModel的Models
            this.itemCtrl.ItemsSource = this.viewModel.Models;
        }));
    }

    /// <summary>
    /// 增加加载动画元素的绑定
    /// </summary>
    private void AddLoadingIndicator()
    {
        this.LogDebug($"{nameof(this.AddLoadingIndicator)}");
        // The indicator is built once and kept; later calls return without change while
        // loadingAnim is set.
        if (this.loadingAnim == null)
        {
            this.LogDebug("Create loadingAnim");
            this.loadingAnim = new NativeLoadingIndicator()
            {
                Name = "loadingAnim",
                Width = 24,
                Height = 24
            };
            // One-way binding to IsLoading on the view model, so the indicator's IsActive follows
            // every IsLoading change without further code.
            this.loadingAnim.SetBinding(NativeLoadingIndicator.IsActiveProperty, new Binding("IsLoading") { Mode = BindingMode.OneWay, Source = this.DataContext });
            this.LogDebug("Set binding for loadingAnim");
            this.LoadingBorder.Child = this.loadingAnim;
            this.LogDebug($"Added loadingAnim to LoadingBorder");
        }
    }

    /// <summary>
    /// 初始化 ItemsControl 的调试日志
    /// </summary>
    private void ItemsControlLog()
    {
        try
        {
            if (this.itemCtrl == null)
            {
                LogHelper.Error(nameof(MainWindow), "itemCtrl is null!");
                return;
            }

            LogHelper.Info(nameof(MainWindow), $"=== ItemsControlLog ===");

            // 基本属性
            LogHelper.Info(nameof(MainWindow), $"ItemsSource: {this.itemCtrl.ItemsSource}");
            LogHelper.Info(nameof(MainWindow), $"Items count: {this.itemCtrl.Items?.Count}");
            LogHelper.Info(nameof(MainWindow), $"HasItems: {this.itemCtrl.HasItems}");
            LogHelper.Info(nameof(MainWindow), $"ItemTemplateSelector: {this.itemCtrl.ItemTemplateSelector?.GetType().Name}");

            // ItemContainerGenerator 检查
            var generator = this.itemCtrl.ItemContainerGenerator;
            if (generator != null)
            {
                var genCount = 0;
                // Only items that have a realized container are counted, so with a virtualizing
                // panel the count can be lower than Items.Count.
                foreach (var item in this.itemCtrl.Items)
                {
                    var container = generator.ContainerFromItem(item);
                    if (container != null) genCount++;
                }
                LogHelper.Info(nameof(MainWindow), $"Generated containers count: {genCount}");
            }

            // 视觉树检查
            var childCount = VisualTreeHelper.GetChildrenCount(this.itemCtrl);
            LogHelper.Info(nameof(MainWindow), $"Visual children count: {childCount}");

            // 查找 ScrollViewer (针对虚拟化)
            var scrollViewer = this.FindVisualChild<ScrollViewer>(this.itemCtrl);
            if (scrollViewer != null)
            {
                LogHelper.Info(nameof(MainWindow), $"ScrollViewer found, Content: {scrollViewer.Content?.GetType().Name}");

                // 查找虚拟化面板
                var itemsPresenter = this.FindVisualChild<ItemsPresenter>(scrollViewer);
                if (itemsPresenter != null)
                {
                    LogHelper.Info(nameof(MainWindow), $"ItemsPresenter found");
                    var panel = this.FindVisualChild<Panel>(itemsPresenter);
                    if (panel != null)
                    {
                        LogHelper.Info(nameof(MainWindow), $"ItemsPanel found: {panel.GetType().Name}, children count: {VisualTreeHelper.GetChildrenCount(panel)}");
                    }
                }
            }
            else
            {
                LogHelper.Warn(nameof(MainWindow), "ScrollViewer not found!");
            }

            LogHelper.Info(nameof(MainWindow), $"=== End ItemsControlLog ===");
        }
        catch (Exception ex)
        {
            LogHelper.Error(nameof(MainWindow), $"Exception in ItemsControlLog: {ex.Message}{ex.StackTrace}");
        }
    }

    /// <summary>
    /// 查找指定类型的视觉树子元素
    /// </summary>
    private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null) return null;

        // Depth-first, checking each child before its own subtree, so the first match in that
        // order is returned; the parent itself is never tested, and null is returned when nothing
        // matches.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T result)
                return result;

            var found = this.FindVisualChild<T>(child);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// ItemsControl 加载完成后的调试
    /// </summary>
    private void OnItemsControlLoaded(object sender, RoutedEventArgs e)
    {
        LogHelper.Info(nameof(MainWindow), "ItemsControl loaded");
        this.ItemsControlLog();
    }

    /// <summary>
    /// ItemsControl 大小变化时的调试
    /// </summary>
    private void OnItemsControlSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Diagnostics only; no layout change is made here.
        LogHelper.Info(nameof(MainWindow), $"ItemsControl size changed: {e.NewSize}");
    }
}
