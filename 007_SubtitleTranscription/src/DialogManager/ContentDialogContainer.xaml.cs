/*
 * Hosts one reusable dialog window that is re-skinned for several dialog types: subtitle export
 * steps, network and microphone warnings, an exit notice and login prompts. It does this by
 * switching the visibility and text of shared XAML controls. The constructor gets the native
 * handle and AppWindow, makes the main window its parent, picks a modal or non-modal dialog
 * presenter, sizes the window and shows the first type through SwitchToNextType. Both click
 * handlers branch on curType. Export states move between types inside this same window, while the
 * other types run the actions the caller supplied and close. Each type shown is recorded both
 * locally and with ContentDialogManager, and Window_Closed removes those records and runs the exit
 * action unless a button click set exitFromCustBtn.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PInvoke;
using SubtitleTranscription.ResourcesManager;
using SubtitleTranscription.UIManager;
using SubtitleTranscription.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using static SubtitleTranscription.Utils.DllHelper;

namespace SubtitleTranscription.DialogManager
{
    public sealed partial class ContentDialogContainer : Window
    {
        /// <summary>
        /// Shared singleton view model. Its ExportPath and ControlContentChecked are read by the
        /// export thread and by the success message, and ControlContentChecked is reset each time
        /// ExportMain or ExitingNotice is shown.
        /// </summary>
        ContentDialogViewModel ViewModel { get; set; }
        /// <summary>
        /// Path of the exported file. The export thread copies it from the native buffer on
        /// success, and the left button reads it in the success state to open the file.
        /// </summary>
        private string _destFile;
        /// <summary>
        /// Type currently displayed. Both click handlers branch on it, and each SwitchToNextType
        /// call overwrites it.
        /// </summary>
        private ContentDialogManager.ContentDialogType curType;

        /// <summary>
        /// Every type this window has shown, in order. A revisited type is added again, for example
        /// Fail then Main on a retry. Window_Closed uses the list to clear each type from
        /// ContentDialogManager.
        /// </summary>
        private List<ContentDialogManager.ContentDialogType> typeRecord;

        private AppWindow curAppWindow;
        /// <summary>
        /// Native window handle, used for parenting, sizing, the icon and hiding, and returned by
        /// GetCurHandle.
        /// </summary>
        private IntPtr curHWnd = IntPtr.Zero;
        private string tag = "ContentDialogContainer";

        /// <summary>
        /// Caller callbacks, any of which may be null. The left action runs for the warning,
        /// exit-notice and login types, the right action for those same types, and the exit action
        /// only when the window closes without a preceding button click.
        /// </summary>
        private Action leftBtnAction;
        private Action rightBtnAction;
        private Action exitBtnAction;

        /// <summary>
        /// Set by each button click so that Window_Closed can tell a button-driven close from any
        /// other close. Window_Closed resets it when it sees it set.
        /// </summary>
        private bool exitFromCustBtn = false;

        public ContentDialogContainer(ContentDialogManager.ContentDialogType type, Action leftAction, Action rightAction, Action exitAction)
        {
            this.InitializeComponent();

            ViewModel = ContentDialogViewModel.GetInstance();

            // The WinUI window gives the HWND, which is turned into a WindowId so that the
            // AppWindow APIs for the title, presenter and title bar can be used.
            curHWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            WindowId myWndId = Win32Interop.GetWindowIdFromWindow(curHWnd);
            curAppWindow = AppWindow.GetFromWindowId(myWndId);

            // Setting GWL_HWNDPARENT gives this dialog the main window as its owner, so the dialog
            // stays above it. The modal presenter chosen below also relies on having an owner
            // window.
            PinvokeHelper.SetWindowLong(curHWnd, PinvokeHelper.GWL_HWNDPARENT, UIManager.UIManager.GetInstance().MainWindowHandle);

            if (curAppWindow != null)
            {
                // Publishes this dialog's handle globally. This happens only when an AppWindow was
                // obtained.
                UIManager.UIManager.GetInstance().ContentDialogHandle = curHWnd;

                // Defaults the caption to the enum name; the login types overwrite it just below.
                curAppWindow.Title = type.ToString();

                // Dialog-style presenter. IsModal is set only for non-login types, so the login
                // prompts leave the main window usable. The presenter is applied only after that
                // choice is made.
                OverlappedPresenter presenter = OverlappedPresenter.CreateForDialog();
                if (type == ContentDialogManager.ContentDialogType.MiLoginInfo ||
                    type == ContentDialogManager.ContentDialogType.MiLoginFailed ||
                    type == ContentDialogManager.ContentDialogType.MiLoginFailedCauseNet)
                {
                    //登录弹窗可自由操作底层的窗口
                    curAppWindow.Title = AppGlobalConsts.MiLoginInfoTitle;
                    // Only the login types load a custom window icon.
                    WindowSizeControlHelper.LoadIcon(curHWnd, AppGlobalConsts.IconPath);
                }
                else
                {
                    //字幕 存储、麦克风 变化、网络变化 弹窗模态弹出
                    presenter.IsModal = true;
                }
                curAppWindow.SetPresenter(presenter);

                // Extends content into the title bar and gives the caption buttons a transparent
                // background and a grey (128,128,128) foreground, for both active and inactive
                // states. Platforms without title bar customization keep the default caption.
                if (AppWindowTitleBar.IsCustomizationSupported())
                {
                    curAppWindow.TitleBar.ExtendsContentIntoTitleBar = true;
                    var backgroundColor = Colors.Transparent;
                    var foregroundColor = Windows.UI.Color.FromArgb(255, 128, 128, 128);
                    this.curAppWindow.TitleBar.ButtonBackgroundColor = backgroundColor;
                    this.curAppWindow.TitleBar.ButtonForegroundColor = foregroundColor;
                    this.curAppWindow.TitleBar.ButtonInactiveBackgroundColor = backgroundColor;
                    this.curAppWindow.TitleBar.ButtonInactiveForegroundColor = foregroundColor;
                }
            }
            // Callbacks are stored before the first type is shown, so any click on the initial
            // state already has them.
            leftBtnAction = leftAction;
            rightBtnAction= rightAction;
            exitBtnAction= exitAction;
            // typeRecord must exist before SwitchToNextType, which appends to it; the first call
            // would otherwise fail on a null list.
            typeRecord=new List<ContentDialogManager.ContentDialogType>();
            // The initial size comes from CreateWindowDetails here. SwitchToNextType then applies
            // UpdateWindowDetails for the same type.
            InitWindowSize(type);
            SwitchToNextType(type);
        }

        /// <summary>
        /// Sets the window's starting size from the AppGlobalConsts entry for the first type. The
        /// two warning types and MiLoginFailedCauseNet share WarningDialogSize, MiLoginInfo and
        /// MiLoginFailed share MiLoginInfoSize, and any unlisted type leaves the size as created.
        /// </summary>
        private void InitWindowSize(ContentDialogManager.ContentDialogType type)
        {
            switch (type)
            {
                case ContentDialogManager.ContentDialogType.SubtitleExportMain:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.SubtitleExportMainSize.X, AppGlobalConsts.SubtitleExportMainSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExporting:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.SubtitleExportingSize.X, AppGlobalConsts.SubtitleExportingSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExportFail:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.SubtitleExportFailSize.X, AppGlobalConsts.SubtitleExportFailSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExportSuccess:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.SubtitleExportSuccessSize.X, AppGlobalConsts.SubtitleExportSuccessSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.NetworkWarning:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.WarningDialogSize.X, AppGlobalConsts.WarningDialogSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.MicroPhoneWarning:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.WarningDialogSize.X, AppGlobalConsts.WarningDialogSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.ExitingNotice:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.ExitingNoticeSize.X, AppGlobalConsts.ExitingNoticeSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.MiLoginInfo:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.MiLoginInfoSize.X, AppGlobalConsts.MiLoginInfoSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.MiLoginFailed:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.MiLoginInfoSize.X, AppGlobalConsts.MiLoginInfoSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.MiLoginFailedCauseNet:
                    WindowSizeControlHelper.CreateWindowDetails(curHWnd, AppGlobalConsts.WarningDialogSize.X, AppGlobalConsts.WarningDialogSize.Y);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Re-skins the shared controls for a type: it stores curType, records the type in both
        /// places, then sets the title, message, checkbox and button labels from resource strings,
        /// sets which controls are visible, and resizes the window. It is called from the
        /// constructor, from the click handlers and from delegates queued on the UI dispatcher by
        /// the export thread.
        /// </summary>
        private void SwitchToNextType(ContentDialogManager.ContentDialogType type)
        {
            LogHelper.Info(tag, $"SwitchToNextType,ContentDialogType{type}");

            curType = type;

            // Registering with ContentDialogManager maps this type to this window. Window_Closed
            // undoes this using typeRecord.
            typeRecord.Add(type);
            ContentDialogManager.GetInstance().AddDialogRecord(type, this);
            switch (type)
            {
                case ContentDialogManager.ContentDialogType.SubtitleExportMain:
                    // Reloads the export folder from local settings on every entry, so a retry
                    // from the fail state starts from the saved path again.
                    ViewModel.ExportPath = LocalSettingsHelper.ExportFilePath;
                    TxtContent.Visibility = Visibility.Collapsed;
                    ControlContent.Visibility = Visibility.Visible;
                    ExportPathZone.Visibility = Visibility.Visible;
                    // Titled states keep a 15-unit bottom margin under the title. The warning
                    // types use zero because their title text is empty.
                    Title.Margin = new Thickness(0, 0, 0, 15);
                    Title.Text = ResourcesManager.ResourcesManager.Resources("SubtitleContentTitle");
                    SubtitleContentTip.Text = ResourcesManager.ResourcesManager.Resources("SubtitleContentTip");
                    ExportPathTip.Text = ResourcesManager.ResourcesManager.Resources("ExportPath");

                    // The checkbox here selects exporting audio and starts unchecked on each
                    // entry. Its value is passed to SubtitleExport and later chooses the success
                    // message.
                    ViewModel.ControlContentChecked = false;
                    ControlContentCheck.Content = ResourcesManager.ResourcesManager.Resources("ExportAudio");
                    LeftButton.Content = ResourcesManager.ResourcesManager.Resources("CancelTxt");
                    RightButton.Content = ResourcesManager.ResourcesManager.Resources("ExportTxt");

                    LeftButton.Visibility = Visibility.Visible;
                    RightButton.Visibility = Visibility.Visible;
                    BtnSpan.Visibility = Visibility.Visible;
                    // Export states call UpdateWindowDetails without the two trailing flags,
                    // whereas the warning, exit and login states pass true, false.
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.SubtitleExportMainSize.X, AppGlobalConsts.SubtitleExportMainSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExporting:
                    TxtContent.Visibility = Visibility.Visible;
                    ControlContent.Visibility = Visibility.Collapsed;

                    Title.Margin = new Thickness(0, 0, 0, 15);
                    Title.Text = ResourcesManager.ResourcesManager.Resources("SubtitleContentTitle");
                    TxtContent.Text = ResourcesManager.ResourcesManager.Resources("Exporting");

                    LeftButton.Content = ResourcesManager.ResourcesManager.Resources("CancelTxt");

                    LeftButton.Visibility = Visibility.Visible;
                    // While exporting, only the left cancel button shows. BtnSpan is visible only
                    // in states where both buttons are.
                    RightButton.Visibility = Visibility.Collapsed;
                    BtnSpan.Visibility = Visibility.Collapsed;
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.SubtitleExportingSize.X, AppGlobalConsts.SubtitleExportingSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExportFail:
                    TxtContent.Visibility = Visibility.Visible;
                    ControlContent.Visibility = Visibility.Collapsed; ;

                    Title.Margin = new Thickness(0, 0, 0, 15);
                    Title.Text = ResourcesManager.ResourcesManager.Resources("SubtitleContentTitle");
                    TxtContent.Text = ResourcesManager.ResourcesManager.Resources("ExportFailed");

                    LeftButton.Content = ResourcesManager.ResourcesManager.Resources("CancelTxt");
                    RightButton.Content = ResourcesManager.ResourcesManager.Resources("RetryTxt");

                    LeftButton.Visibility = Visibility.Visible;
                    RightButton.Visibility = Visibility.Visible;
                    BtnSpan.Visibility = Visibility.Visible;
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.SubtitleExportFailSize.X, AppGlobalConsts.SubtitleExportFailSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExportSuccess:
                    TxtContent.Visibility = Visibility.Visible;
                    ControlContent.Visibility = Visibility.Collapsed;
                    
                    Title.Margin = new Thickness(0, 0, 0, 15);
                    Title.Text = ResourcesManager.ResourcesManager.Resources("SubtitleContentTitle");

                    // The message depends on the checkbox value left over from ExportMain: checked
                    // gives ExportSuccessWithAudio, unchecked gives ExportSuccess.
                    TxtContent.Text = ResourcesManager.ResourcesManager.Resources(ViewModel.ControlContentChecked  ? "ExportSuccessWithAudio" : "ExportSuccess");

                    // In this state the left button opens the exported file and the right button
                    // just closes.
                    LeftButton.Content = ResourcesManager.ResourcesManager.Resources("ViewTxt");
                    RightButton.Content = ResourcesManager.ResourcesManager.Resources("EnsureTxt");

                    LeftButton.Visibility = Visibility.Visible;
                    RightButton.Visibility = Visibility.Visible;
                    BtnSpan.Visibility = Visibility.Visible;
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.SubtitleExportSuccessSize.X, AppGlobalConsts.SubtitleExportSuccessSize.Y);
                    break;
                case ContentDialogManager.ContentDialogType.NetworkWarning:
                    TxtContent.Visibility = Visibility.Visible;
                    ControlContent.Visibility = Visibility.Collapsed; ;

                    Title.Margin = new Thickness(0, 0, 0, 0);
                    // Warning states show no title, only the message and a single right-hand retry
                    // button.
                    Title.Text = "";

                    TxtContent.Text = ResourcesManager.ResourcesManager.Resources("NetErrorTxt");
                    RightButton.Content = ResourcesManager.ResourcesManager.Resources("RetryTxt");

                    LeftButton.Visibility = Visibility.Collapsed;
                    RightButton.Visibility = Visibility.Visible;
                    BtnSpan.Visibility = Visibility.Collapsed;
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.WarningDialogSize.X, AppGlobalConsts.WarningDialogSize.Y, true, false);
                     break;
                case ContentDialogManager.ContentDialogType.MicroPhoneWarning:
                    TxtContent.Visibility = Visibility.Visible;
                    ControlContent.Visibility = Visibility.Collapsed; ;

                    Title.Margin = new Thickness(0, 0, 0, 0);
                    Title.Text = "";

                    TxtContent.Text = ResourcesManager.ResourcesManager.Resources("MicErrorTxt");
                    RightButton.Content = ResourcesManager.ResourcesManager.Resources("RetryTxt");

                    LeftButton.Visibility = Visibility.Collapsed;
                    RightButton.Visibility = Visibility.Visible;
                    BtnSpan.Visibility = Visibility.Collapsed;
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.WarningDialogSize.X, AppGlobalConsts.WarningDialogSize.Y, true, false);
                    break;
                case ContentDialogManager.ContentDialogType.ExitingNotice:
                    // ExitingNotice reuses the checkbox area but hides the export path row. The
                    // checkbox now carries the NotNoticeTip text and starts unchecked, and the
                    // caller can read its value through the shared view model.
                    TxtContent.Visibility = Visibility.Collapsed;
                    ControlContent.Visibility = Visibility.Visible;
                    ExportPathZone.Visibility = Visibility.Collapsed;

                    Title.Margin = new Thickness(0, 0, 0, 15);
                    Title.Text = ResourcesManager.ResourcesManager.Resources("StopCaptureTitle");
                    SubtitleContentTip.Text = ResourcesManager.ResourcesManager.Resources("StopCaptureTip");

                    ViewModel.ControlContentChecked = false;
                    ControlContentCheck.Content = ResourcesManager.ResourcesManager.Resources("NotNoticeTip");
                    LeftButton.Content = ResourcesManager.ResourcesManager.Resources("CancelTxt");
                    RightButton.Content = ResourcesManager.ResourcesManager.Resources("StopTxt");

                    LeftButton.Visibility = Visibility.Visible;
                    RightButton.Visibility = Visibility.Visible;
                    BtnSpan.Visibility = Visibility.Visible;
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.ExitingNoticeSize.X, AppGlobalConsts.ExitingNoticeSize.Y, true, false);
                    break;
                case ContentDialogManager.ContentDialogType.MiLoginInfo:
                    TxtContent.Visibility = Visibility.Visible;
                    ControlContent.Visibility = Visibility.Collapsed; ;

                    Title.Margin = new Thickness(0, 0, 0, 15);
                    // MiLoginInfo and MiLoginFailed both show a title with two buttons and use
                    // MiLoginInfoSize. MiLoginFailedCauseNet instead looks like a network warning
                    // with one retry button.
                    Title.Text = ResourcesManager.ResourcesManager.Resources("LoginInfoTitle");

                    TxtContent.Text = ResourcesManager.ResourcesManager.Resources("LoginInfoContent");
                    LeftButton.Content = ResourcesManager.ResourcesManager.Resources("CancelTxt");
                    RightButton.Content = ResourcesManager.ResourcesManager.Resources("LoginTxt");

                    LeftButton.Visibility = Visibility.Visible;
                    RightButton.Visibility = Visibility.Visible;
                    BtnSpan.Visibility = Visibility.Visible;
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.MiLoginInfoSize.X, AppGlobalConsts.MiLoginInfoSize.Y, true, false);
                    break;
                case ContentDialogManager.ContentDialogType.MiLoginFailed:
                    TxtContent.Visibility = Visibility.Visible;
                    ControlContent.Visibility = Visibility.Collapsed; ;

                    Title.Margin = new Thickness(0, 0, 0, 15);
                    Title.Text = ResourcesManager.ResourcesManager.Resources("LoginFailedTitle");

                    TxtContent.Text = ResourcesManager.ResourcesManager.Resources("LoginFailedContent");

                    LeftButton.Content = ResourcesManager.ResourcesManager.Resources("CancelTxt");
                    RightButton.Content = ResourcesManager.ResourcesManager.Resources("RetryTxt");

                    LeftButton.Visibility = Visibility.Visible;
                    RightButton.Visibility = Visibility.Visible;
                    BtnSpan.Visibility = Visibility.Visible;
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.MiLoginInfoSize.X, AppGlobalConsts.MiLoginInfoSize.Y, true, false);
                    break;
                case ContentDialogManager.ContentDialogType.MiLoginFailedCauseNet:
                    TxtContent.Visibility = Visibility.Visible;
                    ControlContent.Visibility = Visibility.Collapsed; ;

                    Title.Margin = new Thickness(0, 0, 0, 0);
                    Title.Text = "";

                    TxtContent.Text = ResourcesManager.ResourcesManager.Resources("NetErrorTxt");
                    RightButton.Content = ResourcesManager.ResourcesManager.Resources("RetryTxt");

                    LeftButton.Visibility = Visibility.Collapsed;
                    RightButton.Visibility = Visibility.Visible;
                    BtnSpan.Visibility = Visibility.Collapsed;
                    WindowSizeControlHelper.UpdateWindowDetails(curHWnd, AppGlobalConsts.WarningDialogSize.X, AppGlobalConsts.WarningDialogSize.Y, true, false);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles the left button for the current type. Every listed type ends in Close, which
        /// raises Window_Closed.
        /// </summary>
        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            LogHelper.Info(tag, $"LeftButton_Click,ContentDialogType{curType}");

            // Set before any Close so that Window_Closed treats the close as button-driven and
            // skips exitBtnAction.
            exitFromCustBtn = true;
            switch (curType)
            {
                case ContentDialogManager.ContentDialogType.SubtitleExportMain:
                case ContentDialogManager.ContentDialogType.SubtitleExportFail:
                    Close();
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExporting:
                    //取消字幕导出
                    InterfaceManager.GetInstance().BusinessFunction.CancelSubtitleExport();
                    // After asking the business layer to cancel, a switch to the fail state and
                    // the re-enabling of the main export button are queued on the UI dispatcher.
                    // Close runs right after queuing, so the queued delegate executes later.
                    UIManager.UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(delegate ()
                    {//处理导出失败情况 
                        SwitchToNextType(ContentDialogManager.ContentDialogType.SubtitleExportFail);
                        //开启导出按钮可点击
                        MainViewModel.GetInstance().ExportEnable = true;
                    });
                    //关闭窗口
                    Close();
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExportSuccess:
                    //查看字幕文件
                    if (File.Exists(_destFile))
                    {
                        // UseShellExecute opens the exported file with the application associated
                        // with its extension. If the file no longer exists, nothing is opened and
                        // the dialog still closes.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = _destFile,
                            UseShellExecute = true
                        });
                    }
                    Close();
                    break;
                case ContentDialogManager.ContentDialogType.MicroPhoneWarning:
                case ContentDialogManager.ContentDialogType.NetworkWarning:
                case ContentDialogManager.ContentDialogType.ExitingNotice:
                case ContentDialogManager.ContentDialogType.MiLoginInfo:
                case ContentDialogManager.ContentDialogType.MiLoginFailed:
                case ContentDialogManager.ContentDialogType.MiLoginFailedCauseNet:
                    // For the warning, exit and login types, the caller's left action runs before
                    // the window closes; a null action is skipped.
                    leftBtnAction?.Invoke();
                    Close();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles the right button for the current type. In ExportMain it starts the export on a
        /// background thread and routes each result back to the UI thread. In the fail state it
        /// returns to ExportMain, and for the other types it runs the right action and then closes
        /// or hides the window.
        /// </summary>
        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            LogHelper.Info(tag, $"RightButton_Click,ContentDialogType{curType}");

            exitFromCustBtn = true;
            switch (curType)
            {
                case ContentDialogManager.ContentDialogType.SubtitleExportMain:
                    // The main export button is disabled for the duration of the attempt. The
                    // result branches below re-enable it through the UI dispatcher.
                    MainViewModel.GetInstance().ExportEnable=false;
                    // When CanExportSubtitleFile is false, no export starts and the dialog is
                    // closed as in the no-new-data case.
                    if (DllHelper.CanExportSubtitleFile())
                    {
                        // The UI switches to the exporting state before the thread starts, so the
                        // cancel button is already shown while the native export runs.
                        SwitchToNextType(ContentDialogManager.ContentDialogType.SubtitleExporting);
                        // The export runs on its own thread so that the SubtitleExport call does
                        // not block the UI. Every control change from this thread goes through
                        // UIDispatcherQueue.
                        new Thread(new ThreadStart(() =>
                        {
                            // Unmanaged 256-byte buffer that SubtitleExport fills with the
                            // destination path. It is freed once at the end of this thread, after
                            // the result is handled.
                            var destFilePtr = Marshal.AllocHGlobal(256);
                            // A null or empty export folder skips the native call and goes
                            // straight to the fail state.
                            if (!string.IsNullOrEmpty(ViewModel.ExportPath))
                            {
                                // Passes the folder, the audio checkbox flag and the buffer; the
                                // returned ExportResult chooses the next state.
                                var result = InterfaceManager.GetInstance().BusinessFunction.SubtitleExport(ViewModel.ExportPath, ViewModel.ControlContentChecked, destFilePtr);
                                switch (result)
                                {
                                    case DllHelper.ExportResult.kSuccess:
                                        {
                                            LogHelper.Info(tag, $"ExportResult.kSuccess");
                                            // Reads the buffer as a null-terminated UTF-16 string
                                            // before the buffer is freed. The value is kept in
                                            // _destFile so that the success state's left button
                                            // can open the file.
                                            _destFile = Marshal.PtrToStringUni(destFilePtr);
                                            UIManager.UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(delegate ()
                                            {
                                                SwitchToNextType(ContentDialogManager.ContentDialogType.SubtitleExportSuccess);
                                                MainViewModel.GetInstance().ExportEnable = true;
                                            });
                                        }
                                        break;
                                    case DllHelper.ExportResult.kFailed:
                                        {
                                            LogHelper.Info(tag, $"ExportResult.kFailed");
                                            UIManager.UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(delegate ()
                                            {//处理导出失败情况 
                                                SwitchToNextType(ContentDialogManager.ContentDialogType.SubtitleExportFail);
                                                MainViewModel.GetInstance().ExportEnable = true;
                                            });
                                        }
                                        break;
                                    case DllHelper.ExportResult.kNoNewData:
                                        {
                                            LogHelper.Info(tag, $"ExportResult.kNoNewData");
                                            UIManager.UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(delegate ()
                                            {//关闭弹窗
                                                // No new data closes the whole dialog instead of
                                                // showing a result state.
                                                Close();
                                                MainViewModel.GetInstance().ExportEnable = true;
                                            });
                                        }
                                        break;
                                    case DllHelper.ExportResult.kCancel:
                                        {
                                            LogHelper.Info(tag, $"ExportResult.kCancel");
                                            // On cancel only the export button is re-enabled here.
                                            // The switch to the fail state is queued by the left
                                            // button's cancel branch.
                                            UIManager.UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(delegate ()
                                            {
                                                MainViewModel.GetInstance().ExportEnable = true;
                                            });
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                UIManager.UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(delegate ()
                                {//处理导出失败情况 
                                    SwitchToNextType(ContentDialogManager.ContentDialogType.SubtitleExportFail);
                                    MainViewModel.GetInstance().ExportEnable = true;
                                });
                            }
                            // The buffer is released after the result branches, and none of the
                            // queued delegates read it; the success delegate only uses the copied
                            // _destFile.
                            Marshal.FreeHGlobal(destFilePtr);
                        })).Start();
                    }
                    else
                    {
                        LogHelper.Info(tag, $"ExportResult.kNoNewData");
                        UIManager.UIManager.GetInstance().UIDispatcherQueue.TryEnqueue(delegate ()
                        {//关闭弹窗
                            Close();
                            MainViewModel.GetInstance().ExportEnable = true;
                        });
                    }
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExportFail:
                    //切换到等待导出
                    SwitchToNextType(ContentDialogManager.ContentDialogType.SubtitleExportMain);
                    break;
                case ContentDialogManager.ContentDialogType.SubtitleExportSuccess:
                    //确定成功 直接关闭
                    Close();
                    break;
                case ContentDialogManager.ContentDialogType.MicroPhoneWarning:
                case ContentDialogManager.ContentDialogType.NetworkWarning:
                case ContentDialogManager.ContentDialogType.ExitingNotice:
                    // Warning and exit-notice types run the caller's right action, then close.
                    rightBtnAction?.Invoke();
                    Close();
                    break;
                case ContentDialogManager.ContentDialogType.MiLoginInfo:
                case ContentDialogManager.ContentDialogType.MiLoginFailed:
                case ContentDialogManager.ContentDialogType.MiLoginFailedCauseNet:
                    rightBtnAction?.Invoke();
                    //取消该拉起登录弹窗的回调，直接调用原始方式关闭弹窗
                    User32.ShowWindow(curHWnd, User32.WindowShowStyle.SW_HIDE);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on every close. It removes each type this window showed from ContentDialogManager,
        /// then empties the local record, so that the manager no longer maps those types to this
        /// window.
        /// </summary>
        private void Window_Closed(object sender, WindowEventArgs args)
        {//移除弹窗
            foreach (var iterType in typeRecord)
            {
                ContentDialogManager.GetInstance().ClearDialogRecord(iterType);
            }
            typeRecord.Clear();

            // A close that follows a button click resets the flag and returns. Any other close is
            // logged and runs exitBtnAction, for example one from the caption close button or a
            // Close call made outside the click handlers.
            if (exitFromCustBtn)
            {
                exitFromCustBtn=false;
                return;
            }
            LogHelper.Info(tag, $"ExitButton_Click,ContentDialogType{curType}");
            exitBtnAction?.Invoke();
        }

        public IntPtr GetCurHandle()
        {
            // Returns the HWND captured in the constructor, the same handle given to UIManager as
            // ContentDialogHandle.
            return curHWnd;
        }
    }
}
