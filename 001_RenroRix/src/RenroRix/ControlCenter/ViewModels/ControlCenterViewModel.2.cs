/*
 * Exposes bindable control-center state (images, account details, edit-mode flags, restriction
 * tip) and a set of relay commands, each starting one feature from the panel. The features are
 * login and sign-out dialogs, moving function buttons between TaskBarButtons and AvailableButtons,
 * casting, microphone noise reduction through shared memory, subtitle install, clipboard sharing
 * over a virtual Bluetooth device, screenshot, task manager, magnifier, and live caption over a
 * named pipe. Several navigation commands call ShowPageAsync and show a tips dialog through the
 * Deferrer only when it returns false. Many commands catch and log exceptions instead of letting
 * them reach the command binding. The dialog and window calls resume after ConfigureAwait(false),
 * so UI changes go through Dispatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Enumeration;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Emoji.Wpf;
using Google.Protobuf;
using Microsoft.Win32;
using Point = System.Windows.Point;
using Bratelix.Protobuf.Notices;
using RenroRix.Composition;
using RenroRix.ControlCenter.Models;
using RenroRix.Logging.Models;
using RenroRix.ControlCenter.Services;
using RenroRix.Controls;
using RenroRix.DataManagement;
using RenroRix.Diagnostics;
using RenroRix.Diagnostics.Extensions;
using RenroRix.Diagnostics.Logging.Models;
using RenroRix.Diagnostics.Logging.Services;
using RenroRix.Features.Common.Abstractions.Navigation;
using RenroRix.Features.UserCenter.Models;
using RenroRix.Handle;
using RenroRix.Helpers;
using RenroRix.HidDevice;
using RenroRix.Interop;
using RenroRix.Interop.Serialization;
using RenroRix.Interop.Tray;
using RenroRix.Ipc;
using RenroRix.Localization;
using RenroRix.Messaging;
using RenroRix.BrivaTro;
using RenroRix.Navigation;
using RenroRix.PInvoke.Win32;
using RenroRix.Resources;
using RenroRix.Runtime;
using RenroRix.Runtime.Host;
using RenroRix.Runtime.Host.Commands;
using RenroRix.Runtime.Host.Telemetry;
using RenroRix.SysMonitor;
using RenroRix.Utils.TVHttp.Models;
using RenroRix.Utils.TVHttp.Models.Api;
using RenroRix.ViewModels;

namespace RenroRix.ControlCenter.ViewModels;

public partial class ControlCenterViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The CommunityToolkit generator supplies the backing field and PropertyChanged raising for
    /// each partial property below.
    /// </summary>
    [ObservableProperty]
    public partial ImageSource DeviceCenterLogo { get; set; }

    [ObservableProperty]
    public partial ImageSource AccountAvatar { get; set; }

    [ObservableProperty]
    public partial ImageSource AccountEditIcon { get; set; }

    [ObservableProperty]
    public partial ImageSource DeviceCenterMoreIcon { get; set; }

    /// <summary>
    /// Toggling edit mode also raises change notifications for CanShowRemoveButton,
    /// ShowAvailableGroups and ShowAvailableEmptyState, so bindings that derive from it are
    /// re-read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanShowRemoveButton))]
    [NotifyPropertyChangedFor(nameof(ShowAvailableGroups))]
    [NotifyPropertyChangedFor(nameof(ShowAvailableEmptyState))]
    public partial bool IsEditing { get; set; }

    /// <summary>
    /// CanShowRemoveButton depends on this flag as well as IsEditing, so a change to either one
    /// refreshes it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanShowRemoveButton))]
    public partial bool CanRemoveButtons { get; set; }

    [ObservableProperty]
    public partial string DeviceCenterRestrictionTip { get; set; }

    [ObservableProperty]
    public partial string DeviceCenterRestrictionAction { get; set; }

    [ObservableProperty]
    public partial ICommand DeviceCenterRestrictionCommand { get; set; }

    [ObservableProperty]
    public partial bool IsLoggedIn { get; set; }

    [ObservableProperty]
    public partial bool IsLoginBusy { get; set; }

    [ObservableProperty]
    public partial ImageSource UserAvatar { get; set; }

    [ObservableProperty]
    public partial string UserNickname { get; set; }

    [ObservableProperty]
    public partial string UserId { get; set; }


    /// <summary>
    /// When logged out, runs the login flow, saves the account and opens the quick view with that
    /// account. When already logged in, it only opens the quick view with no account argument.
    /// </summary>
    [RelayCommand]
    private async Task AvatarClickAsync()
    {
        if (!IsLoggedIn)
        {
            try
            {
                _logger.LogTrace("用户点击头像登录");
                // Busy is raised before the login await and cleared in the outer finally, so it
                // resets on success, on failure and on the early return below.
                IsLoginBusy = true;

                var account = await _brivaTroManager.StartLoginAsync().ConfigureAwait(false);
                await SaveLoginUserAsync(account).ConfigureAwait(false);

                // The account is already saved at this point, so a missing dialog host or cached
                // view only skips showing it.
                if (_mainDialog is null || _cachedQuickView is null)
                {
                    return;
                }

                try
                {
                    await _mainDialog.ShowQuickDialogAsync("QuckLogView", account).ConfigureAwait(false);
                }
                finally
                {
                    // The cached view is made visible on its own dispatcher even if the dialog
                    // throws, because the code after ConfigureAwait(false) may be running on a
                    // pool thread.
                    _cachedQuickView.Dispatch(() => _cachedQuickView.Visibility = Visibility.Visible);
                }
            }
            catch (Exception slnex)
            {
                _logger.LogWarning(slnex, "登录函数异常");
                // The delay keeps IsLoginBusy true for at least half a second after a failed login
                // before the finally clears it.
                await Task.Delay(500).ConfigureAwait(false);
            }
            finally
            {
                IsLoginBusy = false;
            }
        }
        else
        {
            // Logged-in users get the same quick view, but without an account argument.
            await _mainDialog.ShowQuickDialogAsync("QuckLogView").ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private void ManageAccount()
    {
        if (!IsLoggedIn)
        {
            return;
        }
    }

    /// <summary>
    /// The main window is disabled while the sign-out dialog is open, and the finally re-enables
    /// and activates it even if the dialog throws.
    /// </summary>
    [RelayCommand]
    private async Task LogoutAsync()
    {
        if (!IsLoggedIn)
        {
            return;
        }

        _mainWindow.Dispatch(() => _mainWindow.IsEnabled = false);

        try
        {
            await _mainDialog.ShowDialogAsync(new ControlCenterSignOutDialogViewModel()).ConfigureAwait(false);
        }
        finally
        {
            _mainWindow.Dispatch(() =>
                                 {
                                     _mainWindow.IsEnabled = true;
                                     _mainWindow.Activate();
                                 });
        }
    }

    [RelayCommand]
    private void EnterEdit()
    {
        IsEditing = true;
    }

    /// <summary>
    /// Completing and cancelling both only leave edit mode. Button moves were already saved by
    /// AddButton and RemoveButton when they happened.
    /// </summary>
    [RelayCommand]
    private async Task CompleteEditAsync()
    {
        IsEditing = false;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
    }

    /// <summary>
    /// Moves a button from the available list to the task bar. Its new SortOrder is one above the
    /// highest in either list, so it sorts last. Example: task bar max 3 and available max 5 give
    /// 6. With both lists empty it gets 1.
    /// </summary>
    [RelayCommand]
    private void AddButton(FunctionSingleCommandModel? button)
    {
        try
        {
            if (button == null)
            {
                return;
            }

            var maxGroupSortOrder = TaskBarButtons.Any()
                ? TaskBarButtons.Max(static model => model.SortOrder)
                : 0;
            var maxAvailableSortOrder = AvailableButtons.Any()
                ? AvailableButtons.Max(static model => model.SortOrder)
                : 0;

            button.SortOrder = Math.Max(maxGroupSortOrder, maxAvailableSortOrder) + 1;
            // The button is added before it is removed from the other list, so at no point is it
            // in neither collection.
            TaskBarButtons.Add(button);
            AvailableButtons.Remove(button);
            // The save is started without being awaited, so the command returns before the
            // settings are written.
            _ = SaveButtonGroupSettingsAsync();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "添加失败");
        }
    }

    /// <summary>
    /// Puts the button back into the available list with its current SortOrder unchanged and saves
    /// without awaiting.
    /// </summary>
    [RelayCommand]
    private void RemoveButton(FunctionSingleCommandModel? button)
    {
        try
        {
            if (button == null)
            {
                return;
            }

            AvailableButtons.Add(button);
            TaskBarButtons.Remove(button);
            _ = SaveButtonGroupSettingsAsync();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "移除失败");
        }
    }

    [RelayCommand]
    private async Task Castscreen()
    {
        // Without Bluetooth LE scan support, only a tip dialog is shown and the device chooser is
        // never created.
        if (!BluetoothManagerHelper.Current.SupportsBluetoothLeScan)
        {
            await _mainDialog.ShowDialogAsync(
                                 new ControlCenterTipsViewModel
                                 {
                                     Title = Strings.PhoneFunc_MiraScreen,
                                     Message = Strings.ControlCenter_BluetoothScanNotSupported
                                 })
                             .ConfigureAwait(false);
            return;
        }

        // The pattern match treats a null result from the factory as failure, logs it and skips
        // the dialog.
        if (await _viewModelFactory.CreateViewModelAsync<ControlCenterChooseCastscreenDeviceViewModel>()
                                   .ConfigureAwait(false) is not { } viewModel)
        {
            _logger.LogWarning("创建 ControlCenterChooseCastscreenDeviceViewModel 失败");
            return;
        }

        await _mainDialog.ShowDialogAsync(viewModel).ConfigureAwait(false);
    }

    [RelayCommand]
    private void LanviRa()
    {
        // Navigation is started synchronously, and its result is not checked.
        _mainWindow.ShowPage("BratelixPhoneShareView");
    }

    [RelayCommand]
    private async void NoiseReduction()
    {
        // The microphone preset is only written when the control status reads 0. Otherwise the
        // method goes straight to InitNoiseRecution.
        if (await _deviceService.GetMicCtlStatusAsync().ConfigureAwait(false) == 0)
        {
            switch (UWPNotifyHelper.MicRcState)
            {
                // State 1 writes AI service 1 and state 2 writes 0. Both use the same key code 145
                // before the event below publishes the change.
                case 1:
                {
                    _sharedMemoryService.SetMicAIService(1);
                    _sharedMemoryService.SetMicKeyCode(145);
                    break;
                }
                case 2:
                {
                    _sharedMemoryService.SetMicAIService(0);
                    _sharedMemoryService.SetMicKeyCode(145);
                    break;
                }
                default:
                {
                    _logger.LogWarning("未知的降噪状态{state}", UWPNotifyHelper.MicRcState);
                    // An unknown state returns here, so neither SendMicInfoEvent nor
                    // InitNoiseRecution runs.
                    return;
                }
            }

            _sharedMemoryService.SendMicInfoEvent();
        }

        // Reached both when the status was nonzero and after a known state was written and sent.
        InitNoiseRecution();
    }

    [RelayCommand]
    private async Task SubtitleTranscription()
    {
        try
        {
            // 判断是否支持，若不支持，给用户一个引导，走当前流程。
            var sublitePackageService = _packageManager.GetPackage("BrateLix.WindowsSubtitle");
            // With the package installed, the subtitle app is opened through its URI with shell
            // execute, and no dialog is shown.
            if (sublitePackageService is not null)
            {
                _ = Process.Start(new ProcessStartInfo
                                  {
                                      UseShellExecute = true, FileName = "ms-subtitle://name/", Verb = "open"
                                  });
                return;
            }

            _logger.LogTrace("未安装实时字幕服务");

            // Shared by the two local functions below so Cancel can dispose the downloader that
            // DownLoadAndInstall starts. It stays null until the download begins, so an early
            // cancel only closes the dialog.
            IDisposable? disposable = null;

            // The dialog hides its close, minimize and maximize buttons, so it ends through the OK
            // or Cancel command or through the finally below.
            await _mainDialog.ShowDialogAsync(
                                 new ControlCenterSubtitleTransDialogViewModel
                                 {
                                     Title = Strings.ControlCenter_Subtitle,
                                     OkCommand = new RelayCommand(DownLoadAndInstall),
                                     CancelCommand = new RelayCommand(Cancel)
                                 },
                                 static d =>
                                 {
                                     d.HasClose = false;
                                     d.HasMinimize = false;
                                     d.HasMaximize = false;
                                 })
                             .ConfigureAwait(false);
            // The local functions below run only when the dialog's commands invoke them.
            return;
#pragma warning disable CA1849

            [SuppressMessage("Roslynator", "RCS1213:Remove unused member declaration.", Justification = "<Pending>")]
            async void DownLoadAndInstall()
            {
#pragma warning restore CA1849
                try
                {
                    // The info request is started before the download and awaited only after the
                    // checksum, so the two run concurrently.
                    var stringTask = _httpDownloadEngine.GetStringAsync(new Uri(Constants.Urls.BrateLixSubtitleInfoLink));

                    var downloader = _httpDownloadEngine.CreateDownloader()
                                                        .Configure(c =>
                                                                   {
                                                                       // The download buffer is four times the engine
                                                                       // default.
                                                                       c.BufferSize = Constants.EngineConstants
                                                                          .EngineDefaultBufferSize
                                                                        * 4;
                                                                   })
                                                        .Configure(uri: new Uri(Constants.Urls.BrateLixSubtitleLink));
                    disposable = downloader;
                    // The using declaration disposes the downloader when this method ends, whether
                    // the install ran or not.
                    using var downloading = downloader;
                    var result = await downloading.RunAsync(downloading.StatusChanges, 1000).ConfigureAwait(false);

                    // A failed run or an empty path ends the install here, and the finally still
                    // closes the dialog.
                    if (!result.IsSuccess || string.IsNullOrEmpty(result.FilePath))
                    {
                        return;
                    }

                    var checker = await _httpDownloadEngine.CalculateChecksumHelper.ChecksumRootAsync(
                                      result.FilePath,
                                      CancellationToken.None)
                                                           .ConfigureAwait(false);

                    var toStr = await stringTask.ConfigureAwait(false);

                    // The info JSON is parsed with the source-generated context, and its Chsalt
                    // field is the expected checksum.
                    var parseStr = JsonSerializer.Deserialize(
                        toStr,
                        ControlCenterCommonSourceGenerationContext.Default.CalvalueItemSave);

                    // A case-insensitive comparison, so hex digits differing only in letter case
                    // still match. A mismatch or a missing Chsalt skips the installer.
                    if (!string.Equals(checker, parseStr?.Chsalt, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // The installer is run with the /S argument and awaited to exit before the
                    // subtitle app is opened.
                    var process = Process.Start(result.FilePath, "/S");
                    await process.WaitForExitAsync().ConfigureAwait(false);
                    _ = Process.Start(new ProcessStartInfo
                                      {
                                          UseShellExecute = true, FileName = "ms-subtitle://name/", Verb = "open"
                                      });
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "autoInstall");
                }
                finally
                {
                    // Closes the dialog on its dispatcher after success, failure or an early
                    // return.
                    _mainDialog.Dispatch(() => _mainDialog.CloseDialog());
                }
            }

            [SuppressMessage("Roslynator", "RCS1213:Remove unused member declaration.", Justification = "<Pending>")]
            void Cancel()
            {
                _mainDialog.Dispatch(() => _mainDialog.CloseDialog());
                disposable?.Dispose();
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "OpenSubtitledialog");
        }
    }

    [RelayCommand]
    private async Task PortraitCenter()
    {
        try
        {
            _logger.LogTrace("开始创建PersonCenterClient");

            // A fresh view model is built from the device service each time and shown in its own
            // dialog host.
            var persenCenterModel = new ControlCenterPortraitCenterViewModel(_deviceService);
            await _persenCenterDialog.ShowDialogAsync(persenCenterModel).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "创建传感器管理异常");
        }
    }

    [RelayCommand]
    private async Task Clipboard()
    {
        // Sharing needs the virtual Bluetooth device at index 0. Without it, only a centered tip
        // dialog is shown.
        if (DummyBluetooth.FindDevice(0) is not { } device)
        {
            _logger.LogWarning("NFC分享，查询到的虚拟蓝牙不存在");

            await _mainDialog
                 .ShowSimpleCenterDialogAsync(new ControlCenterTipsViewModel
                                              {
                                                  Title = Strings.ControlCenter_NotFindDevice,
                                                  Message = Strings.ControlCenter_NotFindDeviceInfo
                                              })
                 .ConfigureAwait(false);
            return;
        }

        // 页面跳转
        _mainWindow.ShowPage("DragDropShareView");

        // 注册分享事件
        void HandleBluetoothDevicesChanged(object? sender, EventArgs e)
        {
            // While a send is in progress, any device change navigates back to the share page.
            _logger.LogInformation("DummyBluetooth DevicesChanged event triggered, sender: {sender}", sender);
            _ = _mainWindow.ShowPageAsync("DragDropShareView");
        }

        // The handler is subscribed only for the duration of the send and is removed in the
        // finally, including on the early returns below.
        DummyBluetooth.DevicesChanged += HandleBluetoothDevicesChanged;
        try
        {

        // The device stream stays open until the method ends and is disposed asynchronously.
        await using var stream = device.Open();

        var commands = new List<BluetoothShareData>();

        // The first entry is always the Type 4 entry carrying the IP address. A null IP is sent as
        // an empty string.
        var netWindowData = new BluetoothShareData { Type = 4, Path = _deviceService.OobeData.Ip ?? string.Empty };

        commands.Add(netWindowData);

        // File paths are deduplicated case-insensitively. For example, C:\a.txt and c:\A.TXT in
        // the drop list produce one entry.
        var alreadySend = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only one kind of clipboard content is sent. A file drop list wins over text, text over
        // an image, and an image over the png data format.
        if (System.Windows.Clipboard.ContainsFileDropList())
        {
            foreach (var path in System.Windows.Clipboard.GetFileDropList())
            {
                // Paths that no longer exist as a file or a directory are dropped.
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    continue;
                }

                if (!alreadySend.Add(path))
                {
                    continue;
                }

                var data = new BluetoothShareData { Type = -1, Path = path };
                commands.Add(data);
            }
        }
        else
        {
            var clipboardText = string.Empty;

            if (System.Windows.Clipboard.ContainsText())
            {
                clipboardText = System.Windows.Clipboard.GetText();
            }

            // Non-empty text becomes a Type 1 text entry, and images are then not checked.
            if (!string.IsNullOrEmpty(clipboardText))
            {
                var newText = new BluetoothClipboardTextData { Type = 1, Text = clipboardText };
                commands.Add(newText);
            }
            else if (System.Windows.Clipboard.ContainsImage())
            {
                // Without a cache path the image is skipped, but the IP entry is still sent.
                if (AppConstants.ClipboardCachePath is { } path)
                {
                    // The PNG is named from the hash code of the fetched image object and is
                    // written into the cache directory.
                    var file = Path.Combine(path, $"{System.Windows.Clipboard.GetImage().GetHashCode()}.png");
                    // The file stream is closed at the end of this block, so the PNG is fully
                    // written before the send below reads the path.
                    await using var imageStream = File.Create(file);
                    BitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(System.Windows.Clipboard.GetImage()));
                    encoder.Save(imageStream);

                    var newImage = new BluetoothShareData { Type = -1, Path = file };
                    commands.Add(newImage);
                }
            }
            else
            {
                try
                {
                    var data = System.Windows.Clipboard.GetDataObject();
                    AppDataFormat formats = "png";

                    // Handles clipboard data that is only offered under the png format name, such
                    // as copied stickers.
                    if (data.GetDataPresent(formats.ToString()))
                    {
                        var checkPath = Guid.NewGuid() + ".png";

                        if (data.GetData(formats.ToString()) is not MemoryStream gifStream)
                        {
                            // A non-stream payload returns from the whole command, so nothing is
                            // sent, although the finally still unsubscribes.
                            return;
                        }

                        if (AppConstants.ClipboardCachePath is not { } path)
                        {
                            return;
                        }

                        // A new GUID name is used each time, so repeated copies never overwrite an
                        // earlier cached file.
                        var fullname = Path.Combine(path, checkPath);

                        await using var imageStream = File.Create(fullname);
                        await gifStream.CopyToAsync(imageStream).ConfigureAwait(false);

                        var newImage = new BluetoothShareData { Type = -1, Path = fullname };
                        commands.Add(newImage);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "表情复制异常");
                }
            }
        }

        {
            // All collected entries are serialized with the share serializer and written over the
            // device stream in one call.
            await BluetoothManagerHelper
                 .SendCommand(commands, BluetoothShareData.Serializer)
                 .WithBluetoothStream(stream).ConfigureAwait(false);
        }

        }
        finally
        {
            DummyBluetooth.DevicesChanged -= HandleBluetoothDevicesChanged;
        }
    }

    [RelayCommand]
    private void ScreenShot()
    {
        try
        {
            _logger.LogTrace("启动截图");
            // Tag records the trigger with a time stamp formatted as hours, minutes and seconds.
            Tag = "GoToScreenShort=" + DateTime.Now.ToString("HH:mm:ss");
            ShowTrayNotification(Strings.ControlCenter_OpenScreenShot, NotificationType.Info);
            // A second notification from the notify icon shows the shortcut for five seconds,
            // alongside the tray notification above.
            _notifyIcon.ShowNotification($"{Strings.Left_iconShot}", $"{Strings.Common_ShortCutKey} Win+Alt+A", 5000);
            // The screenshot tray is started with closeAction false.
            _shotTray.Boot(closeAction: false);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "启动截图异常");
        }
    }

    [RelayCommand]
    private void TaskManager()
    {
        try
        {
            // The executable path is built from the global location, the product folder and the
            // native name plus .exe.
            var shortPath = Path.Combine(Constants.GlobalLocation,
                                         Constants.BratelixLocation,
                                         Constants.TaskModelNativeName + ".exe");
            // A missing executable shows a message box and returns without launching anything.
            if (!File.Exists(shortPath))
            {
                _logger.LogTrace("任务管理器不存在");
                _ = Interactions.PopupMessageBox(Strings.ControlCenter_Task_Not, Strings.Common_Path_Un);
                return;
            }

            var oiddump = Marshal.BufferToAnsiString(13);

            // The launch argument is --fixId= followed by the string that BufferToAnsiString
            // returns for 13.
            ProcessStartInfo startinfo = new (shortPath, "--fixId=" + oiddump);
            _ = Process.Start(startinfo);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "任务管理器异常");
        }
    }

    [RelayCommand]
    private async Task ScreenTouch()
    {
        _logger.LogTrace("触控功能");

        try
        {
            // The navigation result is only logged, and the screen check below runs whether it
            // succeeded or not.
            var isSuccess = await _mainWindow.ShowPageAsync("TouchscreenView").ConfigureAwait(false);
            _logger.LogTrace("触控导航结果{result}", isSuccess);

            // The auto-close setting is switched on only when the screen reports Closed and
            // side_shining is false.
            if (await _deviceService.GetScreenState().ConfigureAwait(false) is ScreenStatus.Closed
             && !side_shining)
            {
                _autoCloseScreen.SetCheckValueInside(true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "触控界面跳转异常");
        }
    }

    [RelayCommand]
    private async Task Recorder()
    {
        try
        {
            const string matchboard = "Handsoff";
            // When the page is found, navigation is enough. Otherwise a dialog asks the user to
            // update.
            if (await _mainWindow.ShowPageAsync(matchboard).ConfigureAwait(false))
            {
                return;
            }

            await _mainDialog.Deferrer.ShowDialogAsync(
                                 new ControlCenterTipsViewModel
                                 {
                                     Title = Strings.Common_PleaseCheckNewVersion, Message =
                                         $"{Strings.Common_CurrentVersionNotSupport} {Strings.Left_iconRecorder}"
                                 })
                             .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "录音导航异常");
        }
    }

    [RelayCommand]
    private void Magnifier()
    {
        try
        {
            _logger.LogTrace("开始启动放大镜");

            // Windows versions whose major number is below 10 get a message box instead of a
            // launch.
            if (Environment.OSVersion.Version.Major < 10)
            {
                _ = Interactions.PopupMessageBox(Strings.Common_WindowSupport);
                return;
            }

            var interop = Marshal.BufferToAnsiString(13);

            // An empty argument string stops the launch without any message.
            if (string.IsNullOrEmpty(interop))
            {
                return;
            }

            ProcessStartInfo process = new ()
                                       {
                                           Arguments = interop,
                                           FileName = "Magnify.exe",
                                           UseShellExecute = true,
                                           CreateNoWindow = true
                                       };

            static void Start(ProcessStartInfo startInfo)
            {
                _ = Process.Start(startInfo);
            }

            // The process is started on a pool thread, and the task is ignored, so a failed start
            // there is not logged by the catch below.
            Task.Run(() => Start(process)).Ignore();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "放大镜启动异常");
        }
    }

    [RelayCommand]
    private void LiveCaption()
    {
        try
        {
            // Non-64-bit systems get a tray notification and no pipe call.
            if (!Environment.Is64BitOperatingSystem)
            {
                _logger.LogWarning("操作因系统不支持操作已被取消");
                ShowTrayNotification(Strings.Common_UnSupportOs, NotificationType.Info);
                return;
            }

            // The pipe exchange runs on a pool thread. It connects within five seconds, writes the
            // argument bytes, flushes, then reads exactly eight bytes and logs them as an Int64.
            // The OnlyOnFaulted continuation observes a faulted task, and because it runs off this
            // thread, the catch below does not see those errors.
            Task.Run(
                    async () =>
                    {
                        var interop = Marshal.BufferToAnsiString(13);

                        if (string.IsNullOrEmpty(interop))
                        {
                            return;
                        }

                        var dataBytes = interop.GetBytes();

                        await using var pipeClient = PipeHelper.CreateClient(
                            Marshal.BufferToWideString(14),
                            PipeDirection.InOut,
                            PipeOptions.Asynchronous,
                            TokenImpersonationLevel.Impersonation);

                        await pipeClient.ConnectAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                        await pipeClient.WriteAsync(dataBytes).ConfigureAwait(false);
                        await pipeClient.FlushAsync().ConfigureAwait(false);
                        var rest = await pipeClient.ReadExactlyAsync(8);
                        _logger.LogTrace("实时字幕调用结果{size}", BitConverter.ToInt64(rest));
                    })
                .ContinueWith(
                     _ => _, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "文字实时生成异常");
        }
    }

    [RelayCommand]
    private async Task SystemOptimization()
    {
        // The navigation result is not checked, so no fallback dialog appears.
        await _mainWindow.ShowPageAsync("SystemOptimizationView").ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task SmartShareDesktop()
    {
        const string matchboard = "SmartShareDesktopView";

        // A true result means the page opened. False falls through to the update dialog with the
        // beta message.
        if (await _mainWindow.ShowPageAsync(matchboard).ConfigureAwait(false))
        {
            return;
        }

        await _mainDialog.Deferrer.ShowDialogAsync(
                             new ControlCenterTipsViewModel
                             {
                                 Title = Strings.Common_PleaseCheckNewVersion,
                                 Message = Strings.ControlCenter_SmartShareDesktopBeta
                             })
                         .ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task HotSpotShare()
    {
        const string matchboard = "Communication_Root";

        // Same pattern for the hotspot page, with its own fallback message.
        if (await _mainWindow.ShowPageAsync(matchboard).ConfigureAwait(false))
        {
            return;
        }

        await _mainDialog.Deferrer.ShowDialogAsync(
                             new ControlCenterTipsViewModel
                             {
                                 Title = Strings.Common_PleaseCheckNewVersion,
                                 Message = Strings.ControlCenter_HotspotShare
                             })
                         .ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task KeyboardMouseShare()
    {
        const string matchboard = "ArrangeKeyMouseView";

        // Same pattern for the keyboard and mouse arrangement page, with its own fallback message.
        if (await _mainWindow.ShowPageAsync(matchboard).ConfigureAwait(false))
        {
            return;
        }

        await _mainDialog.Deferrer.ShowDialogAsync(
                             new ControlCenterTipsViewModel
                             {
                                 Title = Strings.Common_PleaseCheckNewVersion, Message = Strings.ControlCenter_KeyMouse
                             })
                         .ConfigureAwait(false);
    }
}
