/*
 * Hosts the toast list in a top-most window that does not take focus: the no-activate extended
 * style is set once the HWND exists and again around Show, and a message hook answers mouse
 * activation with no-activate. Changes to the shared item collection queue one Render-priority
 * reposition. That reposition hides the window when the list is empty, or else places it at the
 * bottom-right of the work area, converting device-independent units to device pixels for
 * SetWindowPos. Closing the window removes its theme, collection and message handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using RenroRix.Interop;
using RenroRix.Themes;

namespace RenroRix.Notifications;

/// <summary>
/// Minimal notification window that satisfies WPF flow layout measurements.
/// </summary>
public partial class NotificationWindow : Window
{
    private const int WmMouseActivate = 0x0021;
    private const int MaNoActivate = 3;

    /// <summary>
    /// Stays zero until SourceInitialized, and the native calls below return early while it is
    /// zero.
    /// </summary>
    private nint _hwnd;
    private HwndSource? _hwndSource;
    private readonly ObservableCollection<NotificationItem> _items;
    private DispatcherOperation? _repositionOperation;

    public NotificationWindow(ObservableCollection<NotificationItem> items)
    {
        InitializeComponent();

        _items = items;
        ToastItemsControl.DataContext = _items;

        _items.CollectionChanged += OnItemsCollectionChanged;
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;

        SourceInitialized += OnSourceInitialized;
        Closed += OnClosed;

        // Forcing the HWND here raises SourceInitialized, which is subscribed just above, before
        // the window is ever shown, so the style and hook are ready for the first Show.
        new WindowInteropHelper(this).EnsureHandle();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new WindowInteropHelper(this).Handle;
        ApplyNoActivateStyle();

        _hwndSource = HwndSource.FromHwnd(_hwnd);
        _hwndSource?.AddHook(WndProc);
    }

    private void ApplyNoActivateStyle()
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }

        int exStyle = NativeMethods.GetWindowLong(_hwnd, -20);
        // ORs the no-activate bit into the existing extended style, keeping the other bits.
        NativeMethods.SetWindowLong(_hwnd, -20, exStyle | 0x08000000); // WS_EX_NOACTIVATE
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Mouse activation is answered with MaNoActivate, so a click on a toast does not activate
        // this window and the foreground app keeps focus.
        if (msg == WmMouseActivate)
        {
            handled = true;
            return new nint(MaNoActivate);
        }

        return nint.Zero;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // The close button's DataContext is the toast it belongs to; any other sender is ignored.
        if ((sender as FrameworkElement)?.DataContext is not NotificationItem item)
        {
            return;
        }

        // The item's own CloseCommand is used when it can execute; otherwise the service closes
        // the item.
        if (item.CloseCommand?.CanExecute(null) == true)
        {
            item.CloseCommand.Execute(null);
        }
        else
        {
            NotificationService.Instance.Close(item);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
        _items.CollectionChanged -= OnItemsCollectionChanged;
        _repositionOperation?.Abort();
        _repositionOperation = null;
        _hwndSource?.RemoveHook(WndProc);
        _hwndSource = null;
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Merges a burst of collection changes into one reposition at Render priority.
        if (_repositionOperation?.Status == DispatcherOperationStatus.Pending)
        {
            return;
        }

        _repositionOperation = Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            _repositionOperation = null;
            Reposition();
        }));
    }

    private void OnThemeChanged(bool isDark)
    {
    }

    public void Reposition()
    {
        // An empty list hides the window rather than closing it, so the service can reuse it.
        if (_items.Count == 0)
        {
            Hide();
            return;
        }

        var workArea = SystemParameters.WorkArea;
        // 20 is the visual gap from the work-area edges before the items control's own margin is
        // subtracted.
        var hostMargins = CalculateHostMargins(20d);

        if (!IsVisible)
        {
            ApplyNoActivateStyle();
            Show();
            ApplyNoActivateStyle();
        }

        MoveToBottomRightWithoutActivation(workArea, hostMargins);
    }

    private void MoveToBottomRightWithoutActivation(Rect workArea, Thickness hostMargins)
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }

        // Layout is flushed so that ActualWidth and ActualHeight match the current items; a size
        // of 10 or less is treated as not yet laid out, and MeasureContent supplies it instead.
        UpdateLayout();

        // 获取内容实际尺寸
        var width = ActualWidth > 10 ? ActualWidth : MeasureContent().Width;
        var height = ActualHeight > 10 ? ActualHeight : MeasureContent().Height;

        // Bottom-right corner, clamped so the window never starts left of or above the margins; a
        // work-area right of 1920, width 400 and right margin 20 give left 1500.
        var left = Math.Max(workArea.Left + hostMargins.Left,
                            workArea.Right - width - hostMargins.Right);
        var top = Math.Max(workArea.Top + hostMargins.Top,
                           workArea.Bottom - height - hostMargins.Bottom);

        // 转换为屏幕像素坐标
        var source = PresentationSource.FromVisual(this);
        // TransformToDevice scales units to pixels, so at 150% scaling 1500 becomes 2250; without
        // a presentation source the identity matrix leaves the values unchanged.
        var transform = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;

        var screenPoint = transform.Transform(new Point(left, top));

        // SWP_NOACTIVATE
        int flags = 0x0010;
        // 如果窗口还没显示，强制显示
        if (!IsVisible)
        {
            flags |= 0x0040; // SWP_SHOWWINDOW
        }
        else
        {
            flags |= 0x0001; // SWP_NOSIZE (如果已经可见，不要改变大小，避免抖动)
        }

        // A size is passed only while the window is not visible; otherwise SWP_NOSIZE makes the
        // zero width and height ignored.
        NativeMethods.SetWindowPos(_hwnd, NativeMethods.HWND_TOPMOST,
            (int)Math.Round(screenPoint.X), (int)Math.Round(screenPoint.Y),
            IsVisible ? 0 : (int)Math.Round(width * transform.M11),
            IsVisible ? 0 : (int)Math.Round(height * transform.M22),
            (uint)flags);
    }

    private Size MeasureContent()
    {
        // 强制重新测量以获取准确的 DesiredSize
        UpdateLayout();
        ToastItemsControl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = ToastItemsControl.DesiredSize;
        // Empty or unmeasured content falls back to 250 by 150 units.
        if (desired.Width <= 10) desired.Width = 250;
        if (desired.Height <= 10) desired.Height = 150;
        return desired;
    }

    private Thickness CalculateHostMargins(double visualMargin)
    {
        // The items control's own margin is subtracted so the total gap stays at the requested
        // value; 20 minus an 8 margin gives 12, and margins above 20 clamp to 0.
        var itemMargin = ToastItemsControl.Margin;
        return new Thickness(
            Math.Max(0d, visualMargin - itemMargin.Left),
            Math.Max(0d, visualMargin - itemMargin.Top),
            Math.Max(0d, visualMargin - itemMargin.Right),
            Math.Max(0d, visualMargin - itemMargin.Bottom));
    }

    private void ApplySizeAndPosition(Size desired, Rect workArea, Thickness hostMargins)
    {
        Width = desired.Width;
        Height = desired.Height;
        Left = Math.Max(workArea.Left + hostMargins.Left,
                        workArea.Right - desired.Width - hostMargins.Right);
        Top = Math.Max(workArea.Top + hostMargins.Top,
                       workArea.Bottom - desired.Height - hostMargins.Bottom);
    }

    public void HideWindow()
    {
        Hide();
    }
}
