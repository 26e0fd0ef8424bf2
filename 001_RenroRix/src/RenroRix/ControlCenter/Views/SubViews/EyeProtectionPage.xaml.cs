/*
 * Runs an eye-protection page that refreshes its view model on each load until the first unload,
 * then tears it down once for good. A popup over the mode card shows only while HDR is enabled.
 * Enter and leave events on the card and on the popup content set two hover flags and restart
 * either a 120 ms show timer or a 400 ms close timer, and both timers end in
 * UpdateHdrToolTipPopup, which decides whether to open or close. Opening fades the content in over
 * 150 ms and starts a 300 ms keep-alive poll that closes the popup once neither flag is set and
 * the pointer is outside both areas. A close is deferred within 350 ms of showing and fades out
 * over 120 ms, and an open during that fade cancels it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RenroRix.ControlCenter.Converters;
using RenroRix.ControlCenter.ViewModels;
using RenroRix.ControlCenter.Services;

namespace RenroRix.ControlCenter.Views.SubViews;

public partial class EyeProtectionPage : UserControl
{
    /// <summary>
    /// Dependency property so bindings can read the icon; set once in the constructor from the dark
    /// checkmark SVG.
    /// </summary>
    public static readonly DependencyProperty CheckMarkIconProperty = DependencyProperty.Register(
        nameof(CheckMarkIcon),
        typeof(ImageSource),
        typeof(EyeProtectionPage));

    public ImageSource CheckMarkIcon
    {
        get => (ImageSource)GetValue(CheckMarkIconProperty);
        set => SetValue(CheckMarkIconProperty, value);
    }

    private readonly EyeProtectionViewModel _viewModel;
    private readonly System.Windows.Threading.DispatcherTimer _hdrToolTipCloseTimer;
    private readonly System.Windows.Threading.DispatcherTimer _hdrToolTipShowTimer;
    private readonly System.Windows.Threading.DispatcherTimer _hdrToolTipKeepAliveTimer;
    /// <summary>
    /// The popup should be visible while either hover flag is true.
    /// </summary>
    private bool _isModeCardHovered;
    private bool _isHdrToolTipContentHovered;
    /// <summary>
    /// A close requested sooner than this after showing is put back on the close timer.
    /// </summary>
    private const int HdrToolTipShowGuardMs = 350;
    /// <summary>
    /// Reset on open and on a cancelled fade; MinValue means the guard never blocks before the
    /// first open.
    /// </summary>
    private DateTime _hdrToolTipShownAtUtc = DateTime.MinValue;
    /// <summary>
    /// True from the start of a fade-out until its completion closes the popup; lets an open
    /// request cancel the fade instead of treating the popup as already open.
    /// </summary>
    private bool _isHdrToolTipFadingOut;
    /// <summary>
    /// Makes the unload teardown run once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Parameterless constructor that creates its own service.
    /// </summary>
    public EyeProtectionPage() : this(new EyeProtectionService()) { }

    internal EyeProtectionPage(EyeProtectionService service)
    {
        InitializeComponent();

        var checkPath = SvgIconConverter.GetIconPath("checkmark.svg", "Dark");
        CheckMarkIcon = SvgIconConverter.LoadFromPath(checkPath);

        _viewModel = new EyeProtectionViewModel(service);
        DataContext = _viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _hdrToolTipCloseTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _hdrToolTipCloseTimer.Tick += OnHdrToolTipCloseTimerTick;
        _hdrToolTipShowTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        _hdrToolTipShowTimer.Tick += OnHdrToolTipShowTimerTick;
        _hdrToolTipKeepAliveTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        _hdrToolTipKeepAliveTimer.Tick += OnHdrToolTipKeepAliveTick;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnModeCardMouseEnter(object sender, MouseEventArgs e)
    {
        _isModeCardHovered = true;
        ScheduleHdrToolTipOpen();
    }

    private void OnModeCardMouseLeave(object sender, MouseEventArgs e)
    {
        _isModeCardHovered = false;
        ScheduleHdrToolTipClose();
    }

    private void OnHdrToolTipContentMouseEnter(object sender, MouseEventArgs e)
    {
        _isHdrToolTipContentHovered = true;
        // Moving from the card into the popup fires the card leave first, which starts the close
        // timer; stopping it here keeps the popup up.
        _hdrToolTipCloseTimer.Stop();
        ScheduleHdrToolTipOpen();
    }

    private void OnHdrToolTipContentMouseLeave(object sender, MouseEventArgs e)
    {
        _isHdrToolTipContentHovered = false;
        ScheduleHdrToolTipClose();
    }

    /// <summary>
    /// Restarting the show timer means repeated enters within 120 ms push the open back instead of
    /// stacking.
    /// </summary>
    private void ScheduleHdrToolTipOpen()
    {
        if (!_viewModel.IsHdrEnabled)
            return;

        if (!_isModeCardHovered && !_isHdrToolTipContentHovered)
            return;

        // 如果正在淡出，允许重新打开
        if (HdrToolTipPopup.IsOpen && !_isHdrToolTipFadingOut)
            return;

        _hdrToolTipShowTimer.Stop();
        _hdrToolTipShowTimer.Start();
    }

    private void ScheduleHdrToolTipClose()
    {
        _hdrToolTipShowTimer.Stop();
        _hdrToolTipCloseTimer.Stop();
        // Restarting makes the 400 ms delay count from the latest leave.
        _hdrToolTipCloseTimer.Start();
    }

    private void OnHdrToolTipShowTimerTick(object? sender, EventArgs e)
    {
        _hdrToolTipShowTimer.Stop();
        UpdateHdrToolTipPopup();
    }

    private void OnHdrToolTipCloseTimerTick(object? sender, EventArgs e)
    {
        _hdrToolTipCloseTimer.Stop();
        // A leave fired but the pointer is still over the card or popup, so the popup stays; the
        // keep-alive poll re-checks later.
        if (IsPointerInsideHdrToolTipScope())
            return;

        UpdateHdrToolTipPopup();
    }

    /// <summary>
    /// 用轴对齐边界判断指针是否仍在提示浮层展示域内，避免 Popup 命中区异常时误关。
    /// </summary>
    private bool IsPointerInsideHdrToolTipScope()
    {
        // Any exception during hit-testing counts as the pointer being outside, so the close
        // proceeds.
        try
        {
            if (ModeCard is null || HdrToolTipContent is null)
                return false;

            var pointer = Mouse.GetPosition(this);
            // Card bounds in page coordinates from its translated top-left plus render size; a
            // card at (20,40) sized 300x80 covers x 20–320 and y 40–120.
            var modeCardBounds = new System.Windows.Rect(
                ModeCard.TranslatePoint(new Point(0, 0), this),
                ModeCard.RenderSize);
            if (modeCardBounds.Contains(pointer))
                return true;

            if (HdrToolTipPopup.IsOpen && HdrToolTipContent.IsMouseOver)
                return true;
        }
        catch
        {
        }

        return false;
    }

    private void UpdateHdrToolTipPopup()
    {
        // HDR off: both timers are stopped and the flags cleared so no pending tick reopens the
        // popup.
        if (!_viewModel.IsHdrEnabled)
        {
            _hdrToolTipShowTimer.Stop();
            _hdrToolTipCloseTimer.Stop();
            _isModeCardHovered = false;
            _isHdrToolTipContentHovered = false;
            CloseHdrToolTipWithFade();
            return;
        }

        var shouldShow = _isModeCardHovered || _isHdrToolTipContentHovered;
        // No flag is set but the pointer is still inside, so a leave may have been spurious;
        // nothing changes.
        if (!shouldShow && IsPointerInsideHdrToolTipScope())
            return;

        if (shouldShow)
        {
            OpenHdrToolTipWithFade();
        }
        else
        {
            CloseHdrToolTipWithFade();
        }
    }

    /// <summary>
    /// Catches missed leave events while the popup is open, and stops itself once the popup is
    /// closed.
    /// </summary>
    private void OnHdrToolTipKeepAliveTick(object? sender, EventArgs e)
    {
        if (!HdrToolTipPopup.IsOpen)
        {
            _hdrToolTipKeepAliveTimer.Stop();
            return;
        }

        if (_isHdrToolTipFadingOut)
            return;

        if (_isModeCardHovered || _isHdrToolTipContentHovered)
            return;

        if (IsPointerInsideHdrToolTipScope())
            return;

        _hdrToolTipKeepAliveTimer.Stop();
        CloseHdrToolTipWithFade();
    }

    private void OpenHdrToolTipWithFade()
    {
        // 如果正在淡出，重新打开
        if (_isHdrToolTipFadingOut)
        {
            // Clearing the flag before removing the animation makes the fade's Completed handler
            // do nothing; the guard time also restarts.
            _isHdrToolTipFadingOut = false;
            _hdrToolTipShownAtUtc = DateTime.UtcNow;
            HdrToolTipContent.BeginAnimation(UIElement.OpacityProperty, null);
            HdrToolTipContent.Opacity = 1;
            _hdrToolTipKeepAliveTimer.Start();
            return;
        }

        if (HdrToolTipPopup.IsOpen)
        {
            _hdrToolTipKeepAliveTimer.Start();
            return;
        }

        HdrToolTipPopup.IsOpen = true;
        _hdrToolTipShownAtUtc = DateTime.UtcNow;
        _hdrToolTipKeepAliveTimer.Start();
        // Starts from 0 so the first frame does not flash at full opacity before the fade-in.
        HdrToolTipContent.Opacity = 0;
        HdrToolTipContent.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
    }

    private void CloseHdrToolTipWithFade()
    {
        if (!HdrToolTipPopup.IsOpen || _isHdrToolTipFadingOut)
            return;

        // Example: a leave 100 ms after opening is re-queued for 400 ms, so the close comes about
        // 500 ms after opening, and only if nothing is hovered then.
        if ((DateTime.UtcNow - _hdrToolTipShownAtUtc).TotalMilliseconds < HdrToolTipShowGuardMs)
        {
            ScheduleHdrToolTipClose();
            return;
        }

        if (IsPointerInsideHdrToolTipScope())
            return;

        // Set before the animation starts, so further close requests return early and an open
        // request can cancel the fade.
        _isHdrToolTipFadingOut = true;
        _hdrToolTipShowTimer.Stop();
        _hdrToolTipKeepAliveTimer.Stop();

        var fadeAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
        fadeAnimation.Completed += (_, _) =>
        {
            if (!_isHdrToolTipFadingOut)
                return;
            HdrToolTipPopup.IsOpen = false;
            // Removing the animation drops its held end value of 0, so the local opacity of 1
            // applies when the popup next opens.
            HdrToolTipContent.BeginAnimation(UIElement.OpacityProperty, null);
            HdrToolTipContent.Opacity = 1;
            _isHdrToolTipFadingOut = false;
            _hdrToolTipKeepAliveTimer.Stop();
        };
        HdrToolTipContent.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Turning HDR off closes the popup; turning it on opens it only if something is already
        // hovered.
        if (e.PropertyName == nameof(EyeProtectionViewModel.IsHdrEnabled))
        {
            UpdateHdrToolTipPopup();
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Refreshes on every load until the first unload removes this handler.
        await _viewModel.RefreshAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Teardown is permanent: the view model is disposed and not rebuilt, unlike the device
        // pages.
        if (_disposed) return;
        _disposed = true;

        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _hdrToolTipCloseTimer.Stop();
        _hdrToolTipCloseTimer.Tick -= OnHdrToolTipCloseTimerTick;
        _hdrToolTipShowTimer.Stop();
        _hdrToolTipShowTimer.Tick -= OnHdrToolTipShowTimerTick;
        _hdrToolTipKeepAliveTimer.Stop();
        _hdrToolTipKeepAliveTimer.Tick -= OnHdrToolTipKeepAliveTick;
        _viewModel.Dispose();
        DataContext = null;
    }
}
