/*
 * Backs the tray icon: its tooltip, visibility and image, plus commands that show, hide or toggle
 * the main window, exit the app and launch the settings executable. Initial visibility comes from
 * a command-line switch read once in the constructor. Window work is dispatched to the UI thread,
 * and the click toggle is ignored while App.MainViewModel reports a paste in progress.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalneLin.Helper;
using TalneLin.Properties;

namespace TalneLin.ViewModels
{
    /// <summary>
    /// Notification Icon ViewModel
    /// </summary>
    public class NotifyIconViewModel : ObservableObject
    {

        /// <summary>
        /// ToolTip Text
        /// </summary>
        public string ToolTipText
        {
            get => _toolTipText;
            // SetProperty raises PropertyChanged only when the value actually changes.
            set => SetProperty(ref _toolTipText, value);
        }


        /// <summary>
        /// Icon visibility
        /// </summary>
        public bool IconVisible
        {
            get => _iconVisible;
            set => SetProperty(ref _iconVisible, value);
        }

        public ImageSource IconSource
        {
            get => iconSource;
            set => SetProperty(ref iconSource, value);
        }



        private string _toolTipText;
        private System.Windows.Media.ImageSource iconSource;
        private bool _iconVisible;



        public NotifyIconViewModel()
        {
            // The tooltip starts with the no-data text; later changes go through the ToolTipText
            // setter.
            ToolTipText = Resources.TipNoData;

            // The first argument starting with --show-tray=, in any letter case, is used, and
            // later ones are ignored.
            string? showTrayArg = Environment.GetCommandLineArgs()
                .FirstOrDefault(a => a.StartsWith("--show-tray=", StringComparison.OrdinalIgnoreCase));

            if (showTrayArg != null)
            {
                var parts = showTrayArg.Split('=', 2);
                // Assigned to the field, so no change notification is raised. "--show-tray=True"
                // shows the icon, while "--show-tray=1", "--show-tray=" or no switch leave it
                // hidden.
                _iconVisible = parts.Length == 2 && bool.TryParse(parts[1], out bool showTray) && showTray;
            }
        }

        /// <summary>
        /// show window command
        /// </summary>
        public ICommand ShowWindowCommand => new RelayCommand(() =>
        {
            // Always activates the window as well as showing it.
            ShowWindow(true);
        });

        private void ShowWindow(bool active = false)
        {
            var FileName = "NotifyIconViewModel";
            var MethodName = "ShowWindow";
            LogHelper.Info(FileName, "ShowWindow - MainWindow", MethodName);
            // Invoke is synchronous, so the caller waits until the UI thread has shown the window.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Builds a new MainWindow when the application has none registered.
                var mainWindow = Application.Current.MainWindow ?? new MainWindow();
                if (mainWindow.WindowState == WindowState.Minimized)
                    mainWindow.WindowState = WindowState.Normal;
                // Topmost is set here and is not reset in this method.
                mainWindow.Topmost = true;
                mainWindow.Visibility = Visibility.Visible;
                mainWindow.Show();
                //检查窗口是否正确创建了视觉树
                var childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(mainWindow);
                LogHelper.Info("NotifyIconViewModel", $"ShowWindow - GetChildrenCount:{childrenCount}", MethodName);
                // A window with no visual children has not built its content yet. Changing Height
                // and restoring it starts a layout pass, and the new child count is logged.
                if (childrenCount == 0)
                {
                    // 尝试强制触发布局更新
                    mainWindow.Height += 1;
                    mainWindow.Height -= 1;
                    LogHelper.Info("MainWindow", $"After forcing layout update, Visual children count: {System.Windows.Media.VisualTreeHelper.GetChildrenCount(mainWindow)}", MethodName);
                }
                if (active)
                    mainWindow.Activate();
            });
        }

        /// <summary>
        /// hide window command
        /// </summary>
        public ICommand HideWindowCommand => new RelayCommand(HideWindow);

        private void HideWindow()
        {
            var mainWindow = Application.Current?.MainWindow;
            // Does nothing when there is no application or main window.
            mainWindow?.Hide();
        }

        /// <summary>
        /// Exit Application command
        /// </summary>
        public ICommand ExitAppCommand => new RelayCommand(() =>
        {
            Application.Current.Shutdown();
        });

        /// <summary>
        /// Like the other command properties, each read creates a new RelayCommand.
        /// </summary>
        public ICommand OpenSettingsCommand => new RelayCommand(() =>
        {
            try
            {
                string appRoot = AppContext.BaseDirectory;
                string managerPath = Path.Combine(appRoot, "BratelixPCManager.exe");
                // The settings executable is looked for in this app's base directory; if it is
                // absent, only a warning is logged.
                if (!File.Exists(managerPath))
                {
                    LogHelper.Warn("NotifyIconViewModel", "Open settings failed because manager executable is missing", "OpenSettingsCommand");
                    return;
                }
                // Started directly rather than through the shell, with the argument that opens the
                // clipboard settings. Any failure to start is caught below and logged with its
                // message masked.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(managerPath, "--open-clipboard-settings")
                {
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                LogHelper.Warn("NotifyIconViewModel", "Open settings failed: " + LogHelper.MaskMessage(ex.Message), "OpenSettingsCommand");
            }
        });

        public ICommand ClickCommand => new RelayCommand(() =>
        {
            var mainWindow = Application.Current?.MainWindow;
            // Clicks do nothing when there is no main window or a paste is in progress. Unlike
            // ShowWindowCommand, this path never creates a window.
            if (mainWindow == null || App.MainViewModel.IsPasting) return;
            // A visible window is hidden; any other visibility state shows and activates it.
            if (mainWindow.Visibility == Visibility.Visible)
            {
                HideWindow();
            }
            else
            {
                ShowWindow(true);
            }
        });
    }

}
