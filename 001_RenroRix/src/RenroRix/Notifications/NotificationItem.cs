/*
 * Observable view model for one notification popup: text, icon, up to three buttons with commands,
 * a progress bar, timeout settings and a one-shot close callback. Setters go through
 * ObservableObject.SetProperty, so bound views update only when a value really changes. The
 * setters they depend on re-raise the computed HasIcon and HasAnyButtonText. Timer, hover and
 * remaining-timeout members have internal setters for the code that runs the popup, and Dispose
 * stops that timer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace RenroRix.Notifications;

public class NotificationItem : ObservableObject, IDisposable
{
    /// <summary>
    /// A plain auto-property: changing Type after binding raises no change notification.
    /// </summary>
    public NotificationType Type { get; set; }

    private string? _title;
    public string? Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    private string? _content;
    public string? Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }

    private bool _iotStyle;
    public bool IotStyle
    {
        get => _iotStyle;
        set => SetProperty(ref _iotStyle, value);
    }

    private string? _icon;
    public string? Icon
    {
        get => _icon;
        set
        {
            // SetProperty returns true only on an actual change, and only then is HasIcon
            // announced again.
            if (SetProperty(ref _icon, value))
            {
                OnPropertyChanged(nameof(HasIcon));
            }
        }
    }

    /// <summary>
    /// An override image counts even when Icon is blank; a whitespace-only Icon on its own counts
    /// as no icon.
    /// </summary>
    public bool HasIcon => IconSourceOverride is not null || !string.IsNullOrWhiteSpace(Icon);

    private System.Windows.Media.ImageSource? _iconSourceOverride;
    public System.Windows.Media.ImageSource? IconSourceOverride
    {
        get => _iconSourceOverride;
        set
        {
            if (SetProperty(ref _iconSourceOverride, value))
            {
                OnPropertyChanged(nameof(HasIcon));
            }
        }
    }

    private System.Windows.Media.ImageSource? _iconBadgeSource;
    public System.Windows.Media.ImageSource? IconBadgeSource
    {
        get => _iconBadgeSource;
        set => SetProperty(ref _iconBadgeSource, value);
    }

    private string? _leftButtonText;
    public string? LeftButtonText
    {
        get => _leftButtonText;
        set
        {
            if (SetProperty(ref _leftButtonText, value))
            {
                OnPropertyChanged(nameof(HasAnyButtonText));
            }
        }
    }

    private ICommand? _leftButtonCommand;
    public ICommand? LeftButtonCommand
    {
        get => _leftButtonCommand;
        set => SetProperty(ref _leftButtonCommand, value);
    }

    private string? _rightButtonText;
    public string? RightButtonText
    {
        get => _rightButtonText;
        set
        {
            if (SetProperty(ref _rightButtonText, value))
            {
                OnPropertyChanged(nameof(HasAnyButtonText));
            }
        }
    }

    private ICommand? _rightButtonCommand;
    public ICommand? RightButtonCommand
    {
        get => _rightButtonCommand;
        set => SetProperty(ref _rightButtonCommand, value);
    }

    private string? _endButtonText;
    public string? EndButtonText
    {
        get => _endButtonText;
        set
        {
            if (SetProperty(ref _endButtonText, value))
            {
                OnPropertyChanged(nameof(HasAnyButtonText));
            }
        }
    }

    private ICommand? _endButtonCommand;
    public ICommand? EndButtonCommand
    {
        get => _endButtonCommand;
        set => SetProperty(ref _endButtonCommand, value);
    }

    private bool _showEndButtonInfoIcon;
    public bool ShowEndButtonInfoIcon
    {
        get => _showEndButtonInfoIcon;
        set => SetProperty(ref _showEndButtonInfoIcon, value);
    }

    /// <summary>
    /// Plain properties: replacing these commands later raises no change notification, unlike the
    /// button commands above.
    /// </summary>
    public ICommand? OpenPageCommand { get; set; }
    public ICommand? CloseCommand { get; set; }

    /// <summary>
    /// Defaults to true, so a close button shows unless it is turned off.
    /// </summary>
    private bool _showCloseButton = true;
    public bool ShowCloseButton
    {
        get => _showCloseButton;
        set => SetProperty(ref _showCloseButton, value);
    }

    /// <summary>
    /// Uses IsNullOrEmpty, so a whitespace-only label still counts as button text. Each of the
    /// three text setters re-raises this property.
    /// </summary>
    public bool HasAnyButtonText =>
        !string.IsNullOrEmpty(LeftButtonText) ||
        !string.IsNullOrEmpty(RightButtonText) ||
        !string.IsNullOrEmpty(EndButtonText);

    private bool _showProgress;
    public bool ShowProgress
    {
        get => _showProgress;
        set => SetProperty(ref _showProgress, value);
    }

    private double _progressValue;
    public double ProgressValue
    {
        get => _progressValue;
        set => SetProperty(ref _progressValue, value);
    }

    /// <summary>
    /// The default of 100 matches the 0–100 values produced by
    /// HandoffInstallNotificationPolicy.GetProgressValue.
    /// </summary>
    private double _progressMaximum = 100;
    public double ProgressMaximum
    {
        get => _progressMaximum;
        set => SetProperty(ref _progressMaximum, value);
    }

    private string? _progressText;
    public string? ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    public int? TimeoutSeconds { get; set; }
    public bool AutoCloseOnTimeout { get; set; } = true;
    public Action? OnTimeout { get; set; }
    public bool PauseOnHover { get; set; }

    private Action? _onClosed;

    /// <summary>
    /// Stored without change notification, and cleared by InvokeClosedCallback when it runs.
    /// </summary>
    public Action? OnClosed
    {
        get => _onClosed;
        set => _onClosed = value;
    }

    internal void InvokeClosedCallback(Action<Exception> reportException)
    {
        // Interlocked.Exchange takes and clears the callback in one step, so repeated or
        // concurrent calls run it at most once.
        var callback = Interlocked.Exchange(ref _onClosed, null);
        if (callback is null)
        {
            return;
        }

        try
        {
            callback();
        }
        catch (Exception ex)
        {
            // A throwing callback is passed to reportException instead of being rethrown, so the
            // caller's close path goes on.
            reportException(ex);
        }
    }

    internal System.Windows.Threading.DispatcherTimer? Timer { get; set; }

    internal bool IsHovering { get; set; }

    private int _remainingTimeoutSeconds;
    public int RemainingTimeoutSeconds
    {
        get => _remainingTimeoutSeconds;
        // Only code in this assembly can set it, yet views are still told of each change.
        internal set => SetProperty(ref _remainingTimeoutSeconds, value);
    }

    /// <summary>
    /// The default popup size is 328 by 200.
    /// </summary>
    private double _popupWidth = 328;
    public double PopupWidth
    {
        get => _popupWidth;
        set => SetProperty(ref _popupWidth, value);
    }

    private double _popupHeight = 200;
    public double PopupHeight
    {
        get => _popupHeight;
        set => SetProperty(ref _popupHeight, value);
    }

    public object? ExtraData { get; set; }

    public void Dispose()
    {
        // Stops and drops the timer so it cannot tick after disposal; a second Dispose finds it
        // null and skips this.
        if (Timer is not null)
        {
            Timer.Stop();
            Timer = null!;
        }

        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Adds a typed Extra, separate from the untyped ExtraData; the two are not kept in sync.
/// </summary>
public class NotificationItem<TExtra> : NotificationItem
{
    public TExtra? Extra { get; set; }
}
