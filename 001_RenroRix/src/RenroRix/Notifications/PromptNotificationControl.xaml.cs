/*
 * Code-behind for a notification card. It declares the bindable properties its markup uses for
 * text, icons, progress, a checkbox, buttons and closing, and it handles the card's clicks and
 * size changes. The close-button images follow the application theme: the constructor loads the
 * light or dark SVG pair and subscribes to ThemeManager, and Unloaded removes that subscription. A
 * close click runs CloseCommand when it can execute and otherwise raises the bubbling
 * CloseRequested event. Height changes ask NotificationService to reposition.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenroRix.ControlCenter.Converters;
using RenroRix.Themes;

namespace RenroRix.Notifications;

public partial class PromptNotificationControl : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the theme-dependent close images. They are plain properties that notify
    /// through INotifyPropertyChanged rather than dependency properties, and only ApplyCloseIcons
    /// sets them.
    /// </summary>
    private ImageSource? _closeIcon;

    private ImageSource? _closeHoverIcon;

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(PromptNotificationControl));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(PromptNotificationControl));

    /// <summary>
    /// Executed with a null parameter by OnOpenPageClick.
    /// </summary>
    public static readonly DependencyProperty OpenPageCommandProperty =
        DependencyProperty.Register(nameof(OpenPageCommand), typeof(ICommand), typeof(PromptNotificationControl));

    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(PromptNotificationControl));

    public static readonly DependencyProperty IconSourceOverrideProperty =
        DependencyProperty.Register(nameof(IconSourceOverride), typeof(ImageSource), typeof(PromptNotificationControl));

    public static readonly DependencyProperty IconBadgeSourceProperty =
        DependencyProperty.Register(nameof(IconBadgeSource), typeof(ImageSource), typeof(PromptNotificationControl));

    /// <summary>
    /// Defaults: the icon, progress, checkbox and buttons start hidden, IconSize is 48 and
    /// ProgressMaximum is 100, while the close button alone defaults to shown.
    /// </summary>
    public static readonly DependencyProperty ShowIconProperty =
        DependencyProperty.Register(nameof(ShowIcon), typeof(bool), typeof(PromptNotificationControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(PromptNotificationControl),
            new PropertyMetadata(48.0));

    public static readonly DependencyProperty IotStyleProperty =
        DependencyProperty.Register(nameof(IotStyle), typeof(bool), typeof(PromptNotificationControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowProgressProperty =
        DependencyProperty.Register(nameof(ShowProgress), typeof(bool), typeof(PromptNotificationControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ProgressValueProperty =
        DependencyProperty.Register(nameof(ProgressValue), typeof(double), typeof(PromptNotificationControl),
            new PropertyMetadata(0.0));

    public static readonly DependencyProperty ProgressMaximumProperty =
        DependencyProperty.Register(nameof(ProgressMaximum), typeof(double), typeof(PromptNotificationControl),
            new PropertyMetadata(100.0));

    public static readonly DependencyProperty ProgressTextProperty =
        DependencyProperty.Register(nameof(ProgressText), typeof(string), typeof(PromptNotificationControl));

    public static readonly DependencyProperty ShowCheckBoxProperty =
        DependencyProperty.Register(nameof(ShowCheckBox), typeof(bool), typeof(PromptNotificationControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CheckBoxTextProperty =
        DependencyProperty.Register(nameof(CheckBoxText), typeof(string), typeof(PromptNotificationControl));

    /// <summary>
    /// Binds two-way by default, so a binding to IsCheckBoxChecked writes the user's tick back to
    /// its source without Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty IsCheckBoxCheckedProperty =
        DependencyProperty.Register(nameof(IsCheckBoxChecked), typeof(bool), typeof(PromptNotificationControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty ButtonsProperty =
        DependencyProperty.Register(nameof(Buttons), typeof(System.Collections.IEnumerable),
            typeof(PromptNotificationControl));

    public static readonly DependencyProperty ShowButtonsProperty =
        DependencyProperty.Register(nameof(ShowButtons), typeof(bool), typeof(PromptNotificationControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ShowCloseButtonProperty =
        DependencyProperty.Register(nameof(ShowCloseButton), typeof(bool), typeof(PromptNotificationControl),
            new PropertyMetadata(true));

    public static readonly DependencyProperty CloseCommandProperty =
        DependencyProperty.Register(nameof(CloseCommand), typeof(ICommand), typeof(PromptNotificationControl));

    /// <summary>
    /// Bubbles up the element tree, so an ancestor can handle closing when no executable
    /// CloseCommand is supplied.
    /// </summary>
    public static readonly RoutedEvent CloseRequestedEvent = EventManager.RegisterRoutedEvent(
        nameof(CloseRequested),
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(PromptNotificationControl));

    public PromptNotificationControl()
    {
        InitializeComponent();
        // The icons for the current theme are loaded before subscribing, so the close images are
        // set even if the theme never changes.
        ApplyCloseIcons(ThemeManager.Instance.IsDark);
        // ThemeManager is a shared instance whose event keeps this control reachable until
        // OnUnloaded removes the handler.
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Raised only for CloseIcon and CloseHoverIcon; the dependency properties notify through WPF's
    /// own property system.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public ICommand? OpenPageCommand
    {
        get => (ICommand?)GetValue(OpenPageCommandProperty);
        set => SetValue(OpenPageCommandProperty, value);
    }

    public ImageSource? IconSource
    {
        get => (ImageSource?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public ImageSource? IconSourceOverride
    {
        get => (ImageSource?)GetValue(IconSourceOverrideProperty);
        set => SetValue(IconSourceOverrideProperty, value);
    }

    public ImageSource? IconBadgeSource
    {
        get => (ImageSource?)GetValue(IconBadgeSourceProperty);
        set => SetValue(IconBadgeSourceProperty, value);
    }

    public ImageSource? CloseIcon
    {
        get => _closeIcon;
        // Only ApplyCloseIcons changes the image, either from the constructor or on a theme
        // change.
        private set
        {
            // The reference check skips the change notification when the same image object is
            // assigned again.
            if (ReferenceEquals(_closeIcon, value))
            {
                return;
            }

            _closeIcon = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CloseIcon)));
        }
    }

    public ImageSource? CloseHoverIcon
    {
        get => _closeHoverIcon;
        private set
        {
            if (ReferenceEquals(_closeHoverIcon, value))
            {
                return;
            }

            _closeHoverIcon = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CloseHoverIcon)));
        }
    }

    public bool ShowIcon
    {
        get => (bool)GetValue(ShowIconProperty);
        set => SetValue(ShowIconProperty, value);
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public bool IotStyle
    {
        get => (bool)GetValue(IotStyleProperty);
        set => SetValue(IotStyleProperty, value);
    }

    public bool ShowCheckBox
    {
        get => (bool)GetValue(ShowCheckBoxProperty);
        set => SetValue(ShowCheckBoxProperty, value);
    }


    public bool ShowProgress
    {
        get => (bool)GetValue(ShowProgressProperty);
        set => SetValue(ShowProgressProperty, value);
    }

    public double ProgressValue
    {
        get => (double)GetValue(ProgressValueProperty);
        set => SetValue(ProgressValueProperty, value);
    }

    public double ProgressMaximum
    {
        get => (double)GetValue(ProgressMaximumProperty);
        set => SetValue(ProgressMaximumProperty, value);
    }

    public string? ProgressText
    {
        get => (string?)GetValue(ProgressTextProperty);
        set => SetValue(ProgressTextProperty, value);
    }

    public string? CheckBoxText
    {
        get => (string?)GetValue(CheckBoxTextProperty);
        set => SetValue(CheckBoxTextProperty, value);
    }

    public bool IsCheckBoxChecked
    {
        get => (bool)GetValue(IsCheckBoxCheckedProperty);
        set => SetValue(IsCheckBoxCheckedProperty, value);
    }

    public System.Collections.IEnumerable? Buttons
    {
        get => (System.Collections.IEnumerable?)GetValue(ButtonsProperty);
        set => SetValue(ButtonsProperty, value);
    }

    public bool ShowButtons
    {
        get => (bool)GetValue(ShowButtonsProperty);
        set => SetValue(ShowButtonsProperty, value);
    }

    public bool ShowCloseButton
    {
        get => (bool)GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    public ICommand? CloseCommand
    {
        get => (ICommand?)GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    public event RoutedEventHandler CloseRequested
    {
        add => AddHandler(CloseRequestedEvent, value);
        remove => RemoveHandler(CloseRequestedEvent, value);
    }

    private void OnOpenPageClick(object sender, MouseButtonEventArgs e)
    {
        // Without an executable command nothing happens. The mouse event is marked handled only
        // after the command runs; otherwise it keeps routing.
        if (OpenPageCommand?.CanExecute(null) != true)
        {
            return;
        }

        OpenPageCommand.Execute(null);
        e.Handled = true;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // CloseCommand takes precedence. CloseRequested is raised only when no command is set or
        // it cannot execute, so the two never both fire for one click.
        if (CloseCommand?.CanExecute(null) == true)
        {
            CloseCommand.Execute(null);
            return;
        }

        // The event's source is this control, so handlers can tell which card asked to close.
        RaiseEvent(new RoutedEventArgs(CloseRequestedEvent, this));
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only height changes trigger repositioning; a width-only change does not call the
        // service.
        if (e.HeightChanged)
        {
            // This also runs on the first layout pass, when the card's height changes from zero.
            NotificationService.Instance.Reposition();
        }
    }

    /// <summary>
    /// Receives the new dark flag from ThemeManager and reloads both close images.
    /// </summary>
    private void OnThemeChanged(bool isDark)
    {
        ApplyCloseIcons(isDark);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Detaches from the shared ThemeManager and then from Unloaded itself, so this cleanup
        // runs once per instance.
        ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        Unloaded -= OnUnloaded;
    }

    private void ApplyCloseIcons(bool isDark)
    {
        // Example: in dark mode this loads close_dark.svg and close_dark_hover.svg; in light mode
        // it loads the close_light pair.
        var kind = isDark ? "dark" : "light";
        CloseIcon = LoadCloseIcon($"close_{kind}.svg");
        CloseHoverIcon = LoadCloseIcon($"close_{kind}_hover.svg");
    }

    private static DrawingImage LoadCloseIcon(string fileName)
    {
        // The files come from ControlCenter/Assets/driver under the application base directory.
        return SvgIconConverter.LoadFromPath(
            Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "driver", fileName));
    }
}
