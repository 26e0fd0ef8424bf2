/*
 * Code-behind for the app-update notification card: it swaps the close-button icons to match the
 * current theme, sizes the change-log area, and forwards clicks and hover to the app and the bound
 * item. The constructor loads the icons for the current theme and subscribes to the ThemeManager
 * singleton, and OnUnloaded removes that subscription again. CloseIcon and CloseHoverIcon raise
 * PropertyChanged so that XAML bindings pick up each newly loaded image.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenroRix.ControlCenter.Converters;
using RenroRix.Themes;
using RenroRix.WebView;

namespace RenroRix.Notifications;

public partial class AppUpdateNotificationControl : UserControl, INotifyPropertyChanged
{
    private ImageSource? _closeIcon;
    private ImageSource? _closeHoverIcon;

    public AppUpdateNotificationControl()
    {
        InitializeComponent();
        ApplyCloseIcons(ThemeManager.Instance.IsDark);
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;
        Unloaded += OnUnloaded;
    }

    public ImageSource? CloseIcon
    {
        get => _closeIcon;
        private set
        {
            // Reassigning the same instance raises no PropertyChanged, so bindings are not
            // refreshed needlessly.
            if (ReferenceEquals(_closeIcon, value)) return;
            _closeIcon = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CloseIcon)));
        }
    }

    public ImageSource? CloseHoverIcon
    {
        get => _closeHoverIcon;
        private set
        {
            if (ReferenceEquals(_closeHoverIcon, value)) return;
            _closeHoverIcon = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CloseHoverIcon)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only a height change triggers a reposition; width-only changes leave the service alone.
        if (e.HeightChanged)
            NotificationService.Instance.Reposition();
    }

    private void OnContentSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Content up to two lines keeps the viewer at two lines; anything taller gets a five-line
        // viewer that scrolls. With LineHeight 20 the minimum is 40, so content 40.05 high yields
        // 40 and content 60 high yields 100.
        var minimumHeight = ChangeLogText.LineHeight * 2;

        // The 0.1 tolerance keeps rounding in the measured height from pushing exactly two lines
        // into the taller case.
        ContentScrollViewer.Height = e.NewSize.Height <= minimumHeight + 0.1
                ? minimumHeight
                : ChangeLogText.LineHeight * 5;
    }

    private void OnTitleClick(object sender, MouseButtonEventArgs e)
    {
        // The returned task is discarded, so the click handler does not wait for the main window
        // to open.
        if (Application.Current is App app)
            _ = app.OpenMainWindowIntentAsync(WebIntent.OpenLoginSetting);

        // Marking the event handled stops the click from bubbling to parent elements.
        e.Handled = true;
    }

    private void OnContentClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        // Hover is only recorded on items that opt in through PauseOnHover; other items ignore the
        // mouse.
        if (DataContext is NotificationItem { PauseOnHover: true } item) item.IsHovering = true;
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        if (DataContext is NotificationItem { PauseOnHover: true } item) item.IsHovering = false;
    }

    private void OnThemeChanged(bool isDark)
    {
        ApplyCloseIcons(isDark);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The ThemeManager singleton holds the handler, so without this it would keep the control
        // alive and keep updating icons on a removed card.
        ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        Unloaded -= OnUnloaded;
    }

    private void ApplyCloseIcons(bool isDark)
    {
        // The prefix selects file names such as close_dark.svg and close_dark_hover.svg.
        var themePrefix = isDark ? "dark" : "light";
        CloseIcon = LoadCloseIcon($"close_{themePrefix}.svg");
        CloseHoverIcon = LoadCloseIcon($"close_{themePrefix}_hover.svg");
    }

    private static DrawingImage LoadCloseIcon(string fileName)
    {
        // Icons are resolved against the application's base directory, not the current working
        // directory.
        var path = Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "driver", fileName);
        return SvgIconConverter.LoadFromPath(path);
    }
}
