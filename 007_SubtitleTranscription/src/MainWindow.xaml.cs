/*
 * Hosts the app's main WinUI 3 window, with a custom title bar, an acrylic backdrop, size limits
 * and the exit flow. The constructor gets the native handle and the AppWindow and hands the
 * dispatcher queue, handle, AppWindow and XamlRoot to the UIManager singleton for other code to
 * use. It then sets up the extended title bar, the backdrop and the minimum size. Size, presenter
 * and load events recompute the draggable title-bar rectangle in physical pixels. Loading the
 * title bar starts the view model's subtitle work on a background task. The first close is held
 * open for an optional notice, and ExitAndRelease then shuts the app down.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SubtitleTranscription.DialogManager;
using SubtitleTranscription.UIManager;
using SubtitleTranscription.UserControls;
using SubtitleTranscription.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using WinRT;
using WinRT.Interop;
using PointInt32 = Windows.Graphics.PointInt32;

// To learn more about WinUI 3, see https://docs.microsoft.com/windows/apps/winui/winui3/.
namespace SubtitleTranscription
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Category string passed as the first argument of every LogHelper.Info call in this
        /// window.
        /// </summary>
        private string tag = "MainWindow";

        /// <summary>
        /// Starts as an empty list and is replaced with the current monitors on each UpdateMaxSize
        /// call.
        /// </summary>
        private IReadOnlyList<Microsoft.UI.Windowing.DisplayArea> displays = new List<Microsoft.UI.Windowing.DisplayArea>();

        public MainWindow()
        {
            // Must run first: Content, AppTitleBar and the named grid columns are created here and
            // are used just below.
            this.InitializeComponent();
            // init viewmodel
            ViewModel = MainViewModel.GetInstance();
            // Kept for DPI lookups, icon loading and the size-limit helper calls throughout the
            // window.
            curHWnd = WindowNative.GetWindowHandle(this);
            m_AppWindow = GetAppWindowForCurrentWindow();

            // If no AppWindow is found, the UIManager fields and title-bar setup are skipped, but
            // the backdrop and minimum-size registration below still run.
            if (m_AppWindow != null)
            {
                // update uidispatchqueue
                UIManager.UIManager.GetInstance().UIDispatcherQueue = DispatcherQueue;
                // update main apphwnd
                UIManager.UIManager.GetInstance().MainWindowHandle = curHWnd;
                // update curappwindow
                UIManager.UIManager.GetInstance().CurAppWindow = m_AppWindow;
                // update curxamlroot
                UIManager.UIManager.GetInstance().CurXamlRoot = Content.XamlRoot;

                // Removes the minimize and maximize buttons from the overlapped presenter.
                var presenter = m_AppWindow.Presenter as OverlappedPresenter;
                presenter.IsMinimizable = false;
                presenter.IsMaximizable = false;
                // When customization is supported, content draws into the caption area and
                // AppTitleBar becomes the title-bar element.
                if (AppWindowTitleBar.IsCustomizationSupported())
                {
                    var titleBar = m_AppWindow.TitleBar;
                    titleBar.ExtendsContentIntoTitleBar = true;
                    titleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
                    SetTitleBar(AppTitleBar);

                    // Caption buttons get a transparent background and white glyphs at alpha 153
                    // of 255, in both active and inactive states.
                    Windows.UI.Color buttonsNormM = Microsoft.UI.Colors.Transparent;
                    Windows.UI.Color buttonsTextNormM = Windows.UI.Color.FromArgb(153, 255, 255, 255);
                    titleBar.ButtonBackgroundColor = buttonsNormM;
                    titleBar.ButtonForegroundColor = buttonsTextNormM;
                    titleBar.ButtonInactiveBackgroundColor = buttonsNormM;
                    titleBar.ButtonInactiveForegroundColor = buttonsTextNormM;

                    // Size changes recompute the drag rectangle; focus on the title bar refreshes
                    // the multi-monitor size bounds.
                    AppTitleBar.SizeChanged += AppTitleBar_SizeChanged;
                    AppTitleBar.GotFocus += AppTitleBar_GotFocus;
                }
                else
                {
                    // Without customization the system title bar is used, so the custom one is
                    // hidden.
                    AppTitleBar.Visibility = Visibility.Collapsed;
                }

                // Reacts to presenter switches such as full screen or compact overlay.
                m_AppWindow.Changed += M_AppWindow_Changed;
            }

            // Makes sure a system dispatcher queue controller exists on this thread before the
            // acrylic controller is created below.
            wsdqHelper = new WindowsSystemDispatcherQueueHelper();
            wsdqHelper.EnsureWindowsSystemDispatcherQueueController();

            // set backdrop:acrylic
            TrySetAcrylicBackdrop();

            // Registers the window with the size helper using the application's minimum width and
            // height.
            WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.MinWidth, AppGlobalConsts.MinHeight);
        }


        #region UI/UX
        private AppWindow m_AppWindow;
        /// <summary>
        /// Returns false and leaves the default background when desktop acrylic is unsupported; the
        /// constructor ignores the result.
        /// </summary>
        bool TrySetAcrylicBackdrop()
        {
            if (DesktopAcrylicController.IsSupported())
            {
                configurationSource = new Microsoft.UI.Composition.SystemBackdrops.SystemBackdropConfiguration();
                // Marks input as active so the backdrop keeps its active look.
                configurationSource.IsInputActive = true;
                acrylicController = new Microsoft.UI.Composition.SystemBackdrops.DesktopAcrylicController();
                // Near-black tint at 90% tint opacity and 70% luminosity opacity.
                acrylicController.TintColor = Windows.UI.Color.FromArgb(255, 5, 5, 5);
                acrylicController.TintOpacity = 0.9f;
                acrylicController.LuminosityOpacity = 0.7f;
                // The window is cast through WinRT's As to the interface the controller needs as
                // its backdrop target.
                acrylicController.AddSystemBackdropTarget(this.As<Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop>());
                acrylicController.SetSystemBackdropConfiguration(configurationSource);
                return true; // Succeeded.
            }

            return false; // Acrylic is not supported on this system.
        }

        /// <summary>
        /// Kept in fields so the helper, controller and configuration stay referenced for the
        /// window's lifetime.
        /// </summary>
        WindowsSystemDispatcherQueueHelper wsdqHelper;
        Microsoft.UI.Composition.SystemBackdrops.DesktopAcrylicController acrylicController;
        Microsoft.UI.Composition.SystemBackdrops.SystemBackdropConfiguration configurationSource;

        #endregion
        /// <summary>
        /// Only runs when the presenter itself changed and title-bar customization is supported;
        /// other AppWindow changes are ignored.
        /// </summary>
        private void M_AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
        {
            if (args.DidPresenterChange && AppWindowTitleBar.IsCustomizationSupported())
            {
                switch (sender.Presenter.Kind)
                {
                    case AppWindowPresenterKind.CompactOverlay:
                        // The custom title bar always appears at the top of the client area, even in compact overlay mode. To 
                        // avoid overlapping window controls with the title bar, either avoid custom drawing in this area,
                        // add a drag region as described above, or collapse the title bar until after returning to 
                        // default mode.  Here we are going to collapse the title bar and reset it to its default state
                        // when we return to default mode.
                        AppTitleBar.Visibility = Visibility.Collapsed;
                        sender.TitleBar.ResetToDefault();
                        break;

                    case AppWindowPresenterKind.FullScreen:
                        // For full screen, the presenter will set the AppWindow's titlebar to null. We simply collapse the 
                        // custom title bar in this scenario.
                        AppTitleBar.Visibility = Visibility.Collapsed;
                        // Ensure the existing custom title bar remains extended in case we are in FullScreen 
                        // presenter (e.g. coming from CompactOverlay)
                        sender.TitleBar.ExtendsContentIntoTitleBar = true;
                        break;

                    case AppWindowPresenterKind.Overlapped:
                        // For an overlapped presenter, the custom titlebar will never be null, so the drag rectangles 
                        // should always be updated. 

                        // Show the custom title bar in case we are coming from FullScreen presenter
                        AppTitleBar.Visibility = Visibility.Visible;
                        // Ensure the existing custom title bar remains extended in case we are in Overlapped 
                        // presenter (e.g. coming from CompactOverlay)
                        sender.TitleBar.ExtendsContentIntoTitleBar = true;
                        // Returning to overlapped mode needs fresh drag rectangles because the
                        // insets and column widths may have changed.
                        SetDragRegionForCustomTitleBar(sender);
                        break;

                    default:
                        // Reset the title bar for any presenter we don't explicitly support. This choice is arbitrary.
                        sender.TitleBar.ResetToDefault();
                        break;
                }
            }
        }
        /// <summary>
        /// Recomputes the monitor bounds each time the title bar gets focus, so monitors added or
        /// moved since the last call are included.
        /// </summary>
        private void AppTitleBar_GotFocus(object sender, RoutedEventArgs e)
        {
            UpdateMaxSize();
        }

        /// <summary>
        /// Keeps the drag rectangle matched to the title bar's new size, using the same guard as
        /// SetDragRegionForCustomTitleBar.
        /// </summary>
        private void AppTitleBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Check to see if customization is supported.
            if (AppWindowTitleBar.IsCustomizationSupported()
                && m_AppWindow.TitleBar.ExtendsContentIntoTitleBar)
            {
                SetDragRegionForCustomTitleBar(m_AppWindow);
            }
        }

        /// <summary>
        /// A width change in the right menu column moves the drag column, so the rectangle is
        /// rebuilt.
        /// </summary>
        private void RightMenu_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (AppWindowTitleBar.IsCustomizationSupported()
                && m_AppWindow.TitleBar.ExtendsContentIntoTitleBar)
            {
                SetDragRegionForCustomTitleBar(m_AppWindow);
            }
        }
        /// <summary>
        /// A width change in the left menu column shifts the drag rectangle's X, so it is rebuilt.
        /// </summary>
        private void LeftMenu_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (AppWindowTitleBar.IsCustomizationSupported()
                && m_AppWindow.TitleBar.ExtendsContentIntoTitleBar)
            {
                SetDragRegionForCustomTitleBar(m_AppWindow);
            }
        }


        /// <summary>
        /// Only the drag column becomes draggable, so the menu columns stay clickable. For example,
        /// at 144 DPI the scale is 1.5; with no left padding and a 100-DIP left menu, X is 150 px,
        /// and a 48-DIP title bar gives a height of 72 px.
        /// </summary>
        private void SetDragRegionForCustomTitleBar(AppWindow appWindow)
        {
            if (AppWindowTitleBar.IsCustomizationSupported()
                && appWindow.TitleBar.ExtendsContentIntoTitleBar)
            {
                // Get the current DPI
                float scalingFactor = PinvokeHelper.GetDpiForWindow(curHWnd) / 96f;

                // Set the width of the columns that should not be part of the drag rect
                RightPaddingColumn.Width = new GridLength(appWindow.TitleBar.RightInset / scalingFactor);
                // Insets come in physical pixels while grid lengths are in DIPs, so they are
                // divided by the scale; a 138 px right inset at 1.5 gives a 92-DIP column.
                LeftPaddingColumn.Width = new GridLength(appWindow.TitleBar.LeftInset / scalingFactor);

                // Create an array with all the draggable rects
                RectInt32[] dragRectsList = new List<RectInt32>
                {
                    new RectInt32
                    {
                        X = (int)((LeftPaddingColumn.ActualWidth + LeftMenuColumn.ActualWidth) * scalingFactor),
                        Y = 0,
                        Height = (int)(AppTitleBar.ActualHeight * scalingFactor),
                        Width = (int)(DragColumn.ActualWidth * scalingFactor)
                    }
                }.ToArray();

                // Set draggable rects for the custom title bar
                appWindow.TitleBar.SetDragRectangles(dragRectsList);
            }
        }
        /// <summary>
        /// Builds the bounding box of all displays' outer bounds. Because the extremes start at
        /// zero, the box always contains the origin. For example, a 1920x1080 primary at (0,0) and
        /// a 2560x1440 monitor at (-2560,0) give min (-2560,0) and max (1920,1440).
        /// </summary>
        private void UpdateMaxSize()
        {
            displays = DisplayArea.FindAll();
            Int32 maxPositionX = 0;
            Int32 maxPositionY = 0;
            Int32 minPositionX = 0;
            Int32 minPositionY = 0;
            for (int i = 0; i < displays.Count; i++)
            {
                DisplayArea display = displays[i];
                Int32 x = display.OuterBounds.Width + display.OuterBounds.X;
                Int32 y = display.OuterBounds.Height + display.OuterBounds.Y;
                minPositionX = minPositionX < display.OuterBounds.X ? minPositionX : display.OuterBounds.X;
                minPositionY = minPositionY < display.OuterBounds.Y ? minPositionY : display.OuterBounds.Y;
                maxPositionX = maxPositionX > x ? maxPositionX : x;
                maxPositionY = maxPositionY > y ? maxPositionY : y;
            }

            // Passes the right and bottom extremes first, then the left and top ones, to the size
            // helper.
            WindowSizeControlHelper.SetMaxSize(maxPositionX, maxPositionY, minPositionX, minPositionY);
            LogHelper.Info(tag, $"maxPositionX:{maxPositionX},maxPositionY:{maxPositionY}", "UpdateMaxSize", 210);
        }

        /// <summary>
        /// Runs once the title bar is laid out, when the actual column widths needed for the drag
        /// rectangle are known.
        /// </summary>
        private void AppTitleBar_Loaded(object sender, RoutedEventArgs e)
        {
            // set window min/max size [IMP]
            WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.MinWidth, AppGlobalConsts.MinHeight, false, false);

            ContentDialogManager.GetInstance().ClearDialogRecord(ContentDialogManager.ContentDialogType.MiLoginInfo);
            if (AppWindowTitleBar.IsCustomizationSupported()
                && m_AppWindow.TitleBar.ExtendsContentIntoTitleBar)
            {
                // Sets the first drag rectangle now that ActualWidth and ActualHeight are valid.
                SetDragRegionForCustomTitleBar(m_AppWindow);
            }

            // set tipstext
            ToolTipService.SetToolTip(ExportBtn, AppGlobalConsts.SubtitleContentTitle);

            // The task is started and never awaited, so Loaded returns at once while the title,
            // icon, min/max registration and subtitle work start in the background.
            new Task(() =>
            {
                LogHelper.Info(tag, "AppTitleBar_Loaded", "AppTitleBar_Loaded", 224);
                m_AppWindow.Title = AppGlobalConsts.SubtitleWindowTitle;
                WindowSizeControlHelper.LoadIcon(curHWnd, AppGlobalConsts.IconPath);
                WindowSizeControlHelper.RegisterWindowMinMax();

                // viewmodel init service
                ViewModel.StartSubtitleWork();
            }).Start();
        }

        /// <summary>
        /// 获取AppWindow
        /// </summary>
        /// <returns></returns>
        private AppWindow GetAppWindowForCurrentWindow()
        {
            // Converts the native handle to a WindowId, which AppWindow.GetFromWindowId needs.
            IntPtr hWnd = WindowNative.GetWindowHandle(this);
            WindowId wndId = Win32Interop.GetWindowIdFromWindow(hWnd);
            return AppWindow.GetFromWindowId(wndId);
        }

        /// <summary>
        /// Grows the window to the two-language minimum height only when it sits exactly at the
        /// one-language minimum size; any size the user chose is kept. For example, a MinWidth of
        /// 400 at 120 DPI (scale 1.25) is compared as 500 px.
        /// </summary>
        private void TranslationToggle_Checked(object sender, RoutedEventArgs e)
        {
            LogHelper.Info(tag, "TranslationToggle_Checked", "TranslationToggle_Checked", 240);
            var scalingFactor = PInvoke.User32.GetDpiForWindow(curHWnd) / 96f; // cal scale
            var curMinimumWidth = AppGlobalConsts.MinWidth * scalingFactor;
            var curMinimumHeight = AppGlobalConsts.MinHeight * scalingFactor;
            var curTwoLanguageMinimumHeight = AppGlobalConsts.TwoLanguageMinHeight * scalingFactor;
            // The comparison is exact, so a scaled minimum with a fractional part never equals the
            // integer window size and no resize happens.
            if (m_AppWindow.Size.Width == curMinimumWidth && m_AppWindow.Size.Height == curMinimumHeight)
            {
                m_AppWindow.Resize(new SizeInt32(Convert.ToInt32(curMinimumWidth), Convert.ToInt32(curTwoLanguageMinimumHeight)));
            }
        }

        /// <summary>
        /// Mirror of the checked handler: shrinks back to the one-language minimum only when the
        /// window is exactly at the two-language minimum.
        /// </summary>
        private void TranslationToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            LogHelper.Info(tag, "UnTranslationToggle_Checked", "TranslationToggle_Unchecked", 254);
            var scalingFactor = PInvoke.User32.GetDpiForWindow(curHWnd) / 96f; // cal scale
            var curMinimumWidth = AppGlobalConsts.MinWidth * scalingFactor;
            var curMinimumHeight = AppGlobalConsts.MinHeight * scalingFactor;
            var curTwoLanguageMinimumHeight = AppGlobalConsts.TwoLanguageMinHeight * scalingFactor;
            if (m_AppWindow.Size.Width == curMinimumWidth && m_AppWindow.Size.Height == curTwoLanguageMinimumHeight)
            {
                m_AppWindow.Resize(new SizeInt32(Convert.ToInt32(curMinimumWidth), Convert.ToInt32(curMinimumHeight)));
            }
        }

        #region ViewModel

        /// <summary>
        /// Holds the shared MainViewModel singleton set in the constructor.
        /// </summary>
        public MainViewModel ViewModel { get; set; }
        #endregion


        /// <summary>
        /// The first close is handled, so the window stays open, and the user either sees the exit
        /// notice or the app exits at once. After ExitAndRelease clears firstExit, the close
        /// triggered by Application.Exit passes through.
        /// </summary>
        private void Window_ClosedAsync(object sender, WindowEventArgs args)
        {
            LogHelper.Info(tag, $"Window_ClosedAsync,first?{firstExit}", "Window_ClosedAsync", 274);
            args.Handled = firstExit;
            if (firstExit)
            {
                LogHelper.Info(tag, $"LocalSettingsHelper.NotNoticeExiting?{LocalSettingsHelper.NotNoticeExiting}", "Window_ClosedAsync", 279);
                if (!LocalSettingsHelper.NotNoticeExiting)
                {
                    LogHelper.Info(tag, "ShowContentDialogAsync:ExitingNotice", "Window_ClosedAsync", 282);
                    // Saves the dialog's checkbox so the notice can be suppressed next time,
                    // without exiting; it is passed as both the first and third callback.
                    Action cancelAction = new(() =>
                    {
                        LogHelper.Info(tag, "ExitingNoticeCancel", "Window_ClosedAsync", 285);
                        LocalSettingsHelper.NotNoticeExiting = DialogManager.ContentDialogViewModel.GetInstance().ControlContentChecked;
                    });
                    // Saves the checkbox choice the same way, then runs the full shutdown.
                    Action okAction = new(() =>
                    {
                        LogHelper.Info(tag, "ExitingNoticeStop", "Window_ClosedAsync", 290);
                        LocalSettingsHelper.NotNoticeExiting = DialogManager.ContentDialogViewModel.GetInstance().ControlContentChecked;
                        ExitAndRelease();
                    });
                    InterfaceManager.GetInstance().UIFunction.ShowContentDialog(ContentDialogManager.ContentDialogType.ExitingNotice, cancelAction, okAction, cancelAction);
                }
                else
                {
                    LogHelper.Info(tag, "Exit without Notice", "Window_ClosedAsync", 298);
                    ExitAndRelease();
                }
            }
        }

        /// <summary>
        /// Cleared only by ExitAndRelease; while true, Window_ClosedAsync marks every close as
        /// handled.
        /// </summary>
        private bool firstExit = true;
        private nint curHWnd = IntPtr.Zero;
        /// <summary>
        /// Shutdown order: clear the close guard, release the instance mutex, detach view-model
        /// handlers, stop capture, and only then queue the application exit.
        /// </summary>
        internal void ExitAndRelease()
        {
            firstExit = false;
            AppGlobalConsts.CurMutex.ReleaseMutex();

            // view model unregister handler
            ViewModel.UnRegisterHandler();

            InterfaceManager.GetInstance().BusinessFunction.CaptureStop();

            // Exit is queued on the UI dispatcher so it runs on the UI thread after the current
            // work, which also holds when ExitAndRelease is called from a dialog callback.
            UIManager.UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(() =>
            {
                Microsoft.UI.Xaml.Application.Current.Exit();
            });
        }

        /// <summary>
        /// Opens the subtitle export dialog through the shared UI function interface.
        /// </summary>
        private void ExportBtn_Click(object sender, RoutedEventArgs e)
        {
            LogHelper.Info(tag, "ExportBtn_Click, ShowContentDialogAsync:SubtitleExportMain", "ExportBtn_Click", 318);
            InterfaceManager.GetInstance().UIFunction.ShowContentDialog(ContentDialogManager.ContentDialogType.SubtitleExportMain);
        }
    }

}
