/*
 * Hosts a titled sub-view with a back button and a help button, showing pages in an inner frame
 * and keeping a stack of titles that tracks how deep the user has navigated. NavigateToRoot resets
 * that stack and the frame history, while NavigateTo pushes a title and shows a page from
 * PageFactory. A device list page is cached and reused across navigations; it is released only
 * when a different cluster type is requested or on Cleanup. Disposable view models of other pages
 * are disposed when the page is left. Icons follow the ThemeManager theme until Cleanup
 * unsubscribes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using RenroRix.ControlCenter.Controls;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.Themes;

namespace RenroRix.ControlCenter.Views;

public partial class SubViewPage : Page
{
    public static readonly DependencyProperty BackArrowIconProperty = DependencyProperty.Register(
        nameof(BackArrowIcon), typeof(ImageSource), typeof(SubViewPage));

    public static readonly DependencyProperty HelpIconProperty = DependencyProperty.Register(
        nameof(HelpIcon), typeof(ImageSource), typeof(SubViewPage));

    /// <summary>
    /// Set only by this page: cleared before each navigation and refilled in OnFrameNavigated from
    /// the shown page's view model.
    /// </summary>
    public static readonly DependencyProperty CurrentDetailViewModelProperty = DependencyProperty.Register(
        nameof(CurrentDetailViewModel),
        typeof(DeviceDetailViewModelBase),
        typeof(SubViewPage),
        new PropertyMetadata(null));

    public ImageSource BackArrowIcon
    {
        get => (ImageSource)GetValue(BackArrowIconProperty);
        set => SetValue(BackArrowIconProperty, value);
    }

    public ImageSource HelpIcon
    {
        get => (ImageSource)GetValue(HelpIconProperty);
        set => SetValue(HelpIconProperty, value);
    }

    /// <summary>
    /// Loaded once per page instance; stays null when the SVG file is absent under the application
    /// base directory, so bindings get no image rather than an exception.
    /// </summary>
    public ImageSource? DetailToastWarningIcon { get; } = LoadDetailToastWarningIcon();

    private static ImageSource? LoadDetailToastWarningIcon()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets",
            "earphone", "EarphoneToastWarning.svg");
        return File.Exists(path) ? SvgIconConverter.LoadFromPath(path) : null;
    }

    public ICommand? HelpButtonCommand { get; set; }

    public DeviceDetailViewModelBase? CurrentDetailViewModel
    {
        get => (DeviceDetailViewModelBase?)GetValue(CurrentDetailViewModelProperty);
        private set => SetValue(CurrentDetailViewModelProperty, value);
    }

    /// <summary>
    /// Holds one title per level shown in the frame; its count decides whether GoBack steps back
    /// inside the frame or leaves the sub-view.
    /// </summary>
    private readonly Stack<string> _navigationStack = [];
    private DeviceCenterListPage? _cachedDeviceListPage;
    private bool _cleanedUp;

    public SubViewPage()
    {
        InitializeComponent();
        SubViewFrame.Navigated += OnFrameNavigated;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;
    }

    /// <summary>
    /// Drops the detail view model and disposes the shown page's view model when unloaded, but
    /// keeps event subscriptions so the page still works if loaded again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CurrentDetailViewModel = null;
        ReleaseCurrentContent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var isDark = ThemeManager.Instance.IsDark;
        LoadBackArrowIcon(isDark);
        LoadHelpIcon(isDark);
    }

    private void OnThemeChanged(bool isDark)
    {
        LoadBackArrowIcon(isDark);
        LoadHelpIcon(isDark);
    }

    /// <summary>
    /// The theme flag picks the "Dark" or "Light" variant of the same SVG name; this runs on load
    /// and on every theme change.
    /// </summary>
    private void LoadBackArrowIcon(bool isDark)
    {
        var theme = isDark ? "Dark" : "Light";
        var iconPath = SvgIconConverter.GetIconPath("general-arrow-left.svg", theme);
        BackArrowIcon = SvgIconConverter.LoadFromPath(iconPath);
    }

    private void LoadHelpIcon(bool isDark)
    {
        var theme = isDark ? "Dark" : "Light";
        var iconPath = SvgIconConverter.GetIconPath("general-help.svg", theme);
        HelpIcon = SvgIconConverter.LoadFromPath(iconPath);
    }

    /// <summary>
    /// Does nothing after Cleanup. Otherwise it disposes the current content, empties the title
    /// stack and hides the help button before showing the new root page.
    /// </summary>
    public void NavigateToRoot(PageKey pageKey, string title, object? parameter = null)
    {
        if (_cleanedUp)
            return;

        ReleaseCurrentContent();
        _navigationStack.Clear();
        SubViewTitle.Text = string.Empty;
        BackButton.Visibility = Visibility.Collapsed;
        SetHelpButtonCommand(null);

        // A cached list page is kept only if its cluster type matches the request. A parameter
        // that is not a DeviceListClusterType counts as None, so a cached page with any other
        // cluster type is released and NavigateTo builds a fresh one.
        if (pageKey == PageKey.DeviceListPage &&
            _cachedDeviceListPage?.DataContext is DeviceCenterListViewModel listViewModel)
        {
            var targetClusterType = parameter is DeviceListClusterType clusterType
                ? clusterType
                : DeviceListClusterType.None;
            if (listViewModel.ClusterType != targetClusterType)
                ReleaseCachedDeviceListPage();
        }

        NavigateTo(pageKey, title, parameter);
        // Drops the frame's back entries so a later frame GoBack cannot return to pages shown
        // before this root.
        while (SubViewFrame.CanGoBack)
            SubViewFrame.RemoveBackEntry();
    }

    public void NavigateTo(PageKey pageKey, string title, object? parameter = null)
    {
        _navigationStack.Push(title);
        SubViewTitle.Text = title;
        BackButton.Visibility = _navigationStack.Count >= 1
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Cleared here so the old page's view model is not exposed while the frame moves to the
        // new page; OnFrameNavigated sets the new one.
        CurrentDetailViewModel = null;

        FrameworkElement? page = null;
        // The list page is reused instead of built again. Every list page created by the factory
        // becomes the cache, replacing any earlier one.
        if (pageKey == PageKey.DeviceListPage && _cachedDeviceListPage is not null)
        {
            page = _cachedDeviceListPage;
            AppLog.Info("[SubView] NavigateTo: reusing cached DeviceCenterListPage");
        }
        else if (PageFactory.TryCreate(pageKey, out var newPage, parameter))
        {
            page = newPage;
            if (newPage is DeviceCenterListPage deviceListPage)
                _cachedDeviceListPage = deviceListPage;
        }

        if (page is not null)
        {
            AppLog.Info($"[SubView] NavigateTo: pageKey={pageKey}, navigating to {page.GetType().Name}");
            SubViewFrame.Navigate(page);
            // The help button shows only for a list page that asks for it and supplies a command.
            // Any other page hides it.
            if (page is DeviceCenterListPage listPage && listPage.ShowHelpButton)
            {
                AppLog.Info($"[SubView] NavigateTo: DeviceCenterListPage, " +
                            $"showHelp={listPage.ShowHelpButton}, helpCommand={listPage.HelpCommand != null}");
                if (listPage.HelpCommand is not null)
                {
                    SetHelpButtonCommand(listPage.HelpCommand);
                    AppLog.Info("[SubView] NavigateTo: HelpButton set for default DeviceCenterListPage");
                }
                else
                {
                    SetHelpButtonCommand(null);
                    AppLog.Warn("[SubView] NavigateTo: DeviceCenterListPage.HelpCommand is null");
                }
            }
            else
            {
                SetHelpButtonCommand(null);
                AppLog.Info("[SubView] NavigateTo: HelpButton hidden, pageType=" +
                            page?.GetType().Name);
            }
        }
        else
        {
            AppLog.Error($"NavigateTo failed:未注册的页面键={pageKey}");
            // Undoes the title push so the stack still has one entry per page in the frame, and
            // shows the previous title, or none if the stack is now empty.
            _navigationStack.Pop();
            SubViewTitle.Text = _navigationStack.Count > 0 ? _navigationStack.Peek() : string.Empty;
        }
    }

    public void NavigateToDetail(PageKey pageKey, string title, object parameter)
    {
        NavigateTo(pageKey, title, parameter);
    }

    /// <summary>
    /// Replaces the frame content with a new main page after disposing the current content.
    /// </summary>
    public void NavigateToMain()
    {
        _navigationStack.Clear();
        SubViewTitle.Text = string.Empty;
        BackButton.Visibility = Visibility.Collapsed;

        ReleaseCurrentContent();

        SubViewFrame.Navigate(new MainViewPage());
    }

    private void OnBackButtonClick(object sender, RoutedEventArgs e) => GoBack();

    /// <summary>
    /// Keeps the exposed property, the button's command and its visibility in step. Passing null
    /// both clears the command and collapses the button.
    /// </summary>
    public void SetHelpButtonCommand(ICommand? command)
    {
        HelpButtonCommand = command;
        HelpButton.Command = command;
        HelpButton.Visibility = command is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ReleaseCurrentContent()
    {
        CurrentDetailViewModel = null;

        // List pages are never disposed here, because the cached instance may be shown again.
        if (SubViewFrame.Content is DeviceCenterListPage) return;

        // The view model is disposed and detached so the page no longer holds a released object.
        if (SubViewFrame.Content is FrameworkElement { DataContext: IDisposable disposable } fe)
        {
            disposable.Dispose();
            fe.DataContext = null;
        }
    }

    /// <summary>
    /// Runs once; the flag also makes later NavigateToRoot calls return without doing anything.
    /// </summary>
    public void Cleanup()
    {
        if (_cleanedUp)
            return;
        _cleanedUp = true;

        ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        SubViewFrame.Navigated -= OnFrameNavigated;
        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;

        SetHelpButtonCommand(null);
        CurrentDetailViewModel = null;

        // The current page is disposed directly only if it is not the cached list page, which is
        // torn down below through its own Cleanup. This avoids releasing the same page twice.
        if (SubViewFrame.Content is FrameworkElement { DataContext: IDisposable disposable } currentPage &&
            !ReferenceEquals(currentPage, _cachedDeviceListPage))
        {
            disposable.Dispose();
            currentPage.DataContext = null;
        }

        if (_cachedDeviceListPage is not null)
            ReleaseCachedDeviceListPage();
    }

    private void ReleaseCachedDeviceListPage()
    {
        var page = _cachedDeviceListPage;
        if (page is null) return;
        page.Cleanup();
        page.DataContext = null;
        _cachedDeviceListPage = null;
    }

    /// <summary>
    /// With two or more titles, it pops one and steps back in the frame. With exactly one, it
    /// leaves the sub-view through the parent navigation service, or falls back to the window's
    /// main panel. With zero, nothing happens.
    /// </summary>
    private void GoBack()
    {
        if (_navigationStack.Count > 1)
        {
            // Disposes the page being left before the frame returns to the previous page. A page's
            // disposable view model is therefore not reused after going back.
            ReleaseCurrentContent();
            _navigationStack.Pop();
            SubViewTitle.Text = _navigationStack.Peek();
            SubViewFrame.GoBack();
            BackButton.Visibility = _navigationStack.Count >= 1
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        else if (_navigationStack.Count == 1)
        {
            _navigationStack.Clear();
            SubViewTitle.Text = string.Empty;
            BackButton.Visibility = Visibility.Collapsed;

            ReleaseCurrentContent();

            if (NavigationService?.CanGoBack == true)
            {
                NavigationService.GoBack();
            }
            else if (Window.GetWindow(this) is ControlCenterWindow ccWindow)
            {
                AppLog.Warn("[CC] SubViewPage: no parent back entry, return to main panel");
                ccWindow.ShowPanel();
            }
        }
    }

    /// <summary>
    /// Exposes the shown page's view model only when it is a DeviceDetailViewModelBase; any other
    /// content sets the property to null.
    /// </summary>
    private void OnFrameNavigated(object sender, NavigationEventArgs e)
    {
        CurrentDetailViewModel =
            (e.Content as FrameworkElement)?.DataContext as DeviceDetailViewModelBase;
    }
}
