/*
 * Shows a borderless tray popup menu built from a list of items, places it at a pointer position
 * given in physical pixels, and closes it when an item is clicked or the window loses focus. The
 * constructor turns the items into buttons and separators, and OnSourceInitialized hides the
 * window as a tool window with rounded corners. ShowAtPosition creates the handle under a
 * per-monitor DPI context, prepositions and shows the window while it is transparent, then
 * re-applies placement on the Loaded pass before activating and revealing it. A later
 * Render-priority pass places it once more. The _closing flag lets the close paths that go through
 * CloseSafely call Close at most once, and it also stops the deferred show callbacks. The bounds
 * calculator moves the popup left of or above the pointer when it would overflow, then clamps it
 * inside the monitor rectangle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using RenroRix.Interop;

namespace RenroRix.Tray;

public partial class TrayPopupWindow : Window
{
    /// <summary>
    /// A non-blank SecondaryText turns the button into a two-line, 44-pixel-high entry; otherwise
    /// the button is 32 pixels high. OnClick runs only after the popup has closed.
    /// </summary>
    public record MenuItem(string Text, Action? OnClick, bool IsSeparator = false, string? SecondaryText = null)
    {
        /// <summary>
        /// BuildMenuItems checks only IsSeparator, so the empty text and null action are never
        /// used.
        /// </summary>
        public static MenuItem Separator() => new(string.Empty, null, IsSeparator: true);
    }

    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x80;
    private const int WsExAppWindow = 0x40000;
    private const uint DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2;

    /// <summary>
    /// Enumerated only once, in BuildMenuItems during construction, so later changes to the source
    /// do not affect the menu.
    /// </summary>
    private readonly IEnumerable<MenuItem> _items;
    /// <summary>
    /// Set just before Close and never reset; both deferred show callbacks and the deactivation
    /// handler check it.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True from the start of ShowAtPosition until the window is revealed or placement fails, so
    /// the focus changes during the show sequence do not close the popup.
    /// </summary>
    private bool _suppressDeactivated;

    public TrayPopupWindow(IEnumerable<MenuItem> items)
    {
        _items = items;
        // Must run before BuildMenuItems, because the MenuItems panel is created here.
        InitializeComponent();
        BuildMenuItems();
    }

    private void BuildMenuItems()
    {
        foreach (var item in _items)
        {
            if (item.IsSeparator)
            {
                var sep = new Border
                {
                    Height = 1,
                    Margin = new Thickness(8, 4, 8, 4)
                };
                // A dynamic resource reference, so the brush follows resource changes; the hover
                // and press brushes below are looked up only once.
                sep.SetResourceReference(Border.BackgroundProperty, "TrayPopupSeparatorBrush");
                MenuItems.Children.Add(sep);
            }
            else
            {
                var hasSecondaryText = !string.IsNullOrWhiteSpace(item.SecondaryText);
                var button = new Button
                {
                    Content = hasSecondaryText
                        ? CreateTwoLineContent(item.Text, item.SecondaryText!)
                        : item.Text,
                    Width = 140,
                    Height = hasSecondaryText ? 44 : 32,
                    FontSize = 12,
                    FontFamily = (FontFamily)FindResource("MiSansRegular"),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(8, 4, 8, 4),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    Cursor = Cursors.Hand,
                    Template = CreateGrayButtonTemplate(
                        (Brush)FindResource("TrayPopupHoverBrush"),
                        (Brush)FindResource("TrayPopupPressBrush"))
                };
                button.SetResourceReference(Control.ForegroundProperty, "TrayPopupTextPrimaryBrush");
                button.SetResourceReference(Control.BackgroundProperty, "TrayPopupBackgroundBrush");
                var captured = item;
                button.Click += (_, _) =>
                {
                    // Close comes first, and the action is skipped if the popup was already
                    // closing, so a second click or a deactivation close cannot run another item's
                    // action.
                    if (!CloseSafely())
                    {
                        return;
                    }

                    captured.OnClick?.Invoke();
                };
                MenuItems.Children.Add(button);
            }
        }
    }

    /// <summary>
    /// Both lines trim with an ellipsis, so long text stays within the fixed 140-pixel button
    /// width.
    /// </summary>
    private static StackPanel CreateTwoLineContent(string text, string secondaryText)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var primary = new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        primary.SetResourceReference(TextBlock.ForegroundProperty, "TrayPopupTextPrimaryBrush");
        panel.Children.Add(primary);

        var secondary = new TextBlock
        {
            Text = secondaryText,
            Margin = new Thickness(0, 2, 0, 0),
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        secondary.SetResourceReference(TextBlock.ForegroundProperty, "TrayPopupTextSecondaryBrush");
        panel.Children.Add(secondary);

        return panel;
    }

    public void ShowAtPosition(int x, int y)
    {
        // The window is kept invisible and protected from deactivation so it cannot flash or close
        // while it is still at the wrong position.
        _suppressDeactivated = true;
        Opacity = 0;
        // The handle is created and prepositioned in per-monitor DPI mode so they use the same
        // physical pixels as x and y; the finally block restores the previous context even if Show
        // throws.
        var previousDpiContext = TrayPopupWindowPlacement.EnterPerMonitorV2("show-before-handle");
        nint hwnd;

        try
        {
            hwnd = new WindowInteropHelper(this).EnsureHandle();
            TrayPopupWindowPlacement.Preposition(hwnd, x, y);
            Show();
        }
        finally
        {
            TrayPopupWindowPlacement.RestoreDpiContext(previousDpiContext, "show-after-handle");
        }

        // Loaded priority runs after the first layout pass; UpdateLayout then makes the measured
        // size current before placement.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                if (_closing)
                {
                    return;
                }

                UpdateLayout();
                // If placement fails, suppression is cleared and the popup closes without ever
                // becoming visible.
                if (!TrayPopupWindowPlacement.Apply(hwnd, x, y, "loaded"))
                {
                    _suppressDeactivated = false;
                    CloseSafely();
                    return;
                }

                // Checked again so that a popup which began closing during layout or placement is
                // not activated or revealed.
                if (_closing)
                {
                    return;
                }

                // Activating gives the popup focus, so a later loss of focus reaches the
                // deactivation handler; suppression ends only after the window is visible.
                Activate();
                Opacity = 1;
                _suppressDeactivated = false;

                // 二次定位：确保窗口渲染完成后位置正确
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Render,
                    new Action(() =>
                    {
                        // The Render-priority pass is skipped once closing has started.
                        if (!_closing)
                        {
                            TrayPopupWindowPlacement.Apply(hwnd, x, y, "render");
                        }
                    }));
            }));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The handle already exists at this point. Setting the tool-window bit and clearing the
        // app-window bit keeps the popup off the taskbar and out of Alt+Tab.
        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = NativeMethods.GetWindowLong(hwnd, GwlExStyle);
        exStyle |= WsExToolWindow;
        exStyle &= ~WsExAppWindow;
        NativeMethods.SetWindowLong(hwnd, GwlExStyle, exStyle);
        var rounded = DwmwcpRound;
        // The last argument is the byte size of the int preference; the return value is not
        // checked.
        NativeMethods.DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref rounded, 4);
    }

    /// <summary>
    /// The triggers set the background of the Border named Bd, not of the button. Because the
    /// pressed trigger is added after the mouse-over trigger, the press brush wins when both apply.
    /// </summary>
    private static ControlTemplate CreateGrayButtonTemplate(Brush hoverBrush, Brush pressBrush)
    {
        var template = new ControlTemplate(typeof(Button));

        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.Name = "Bd";
        borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(0));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));

        var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Button.HorizontalContentAlignmentProperty));
        contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, new TemplateBindingExtension(Button.VerticalContentAlignmentProperty));
        borderFactory.AppendChild(contentFactory);

        template.VisualTree = borderFactory;

        var mouseOverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        mouseOverTrigger.Setters.Add(new Setter(Button.BackgroundProperty, hoverBrush, "Bd"));
        template.Triggers.Add(mouseOverTrigger);

        var pressedTrigger = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressedTrigger.Setters.Add(new Setter(Button.BackgroundProperty, pressBrush, "Bd"));
        template.Triggers.Add(pressedTrigger);

        return template;
    }

    // 防止重复关闭崩溃
    public void CloseByOwner()
    {
        CloseSafely();
    }

    /// <summary>
    /// Returns true only when this call closed the window. It returns false if closing had already
    /// started or if Close threw InvalidOperationException, and _closing stays true in both cases.
    /// </summary>
    private bool CloseSafely()
    {
        if (_closing)
        {
            return false;
        }

        _closing = true;
        try
        {
            Close();
        }
        catch (InvalidOperationException ex)
        {
            AppLog.Warn("Tray popup close ignored because window is already closing", ex);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Ignored while the show sequence suppresses it and once closing has begun.
    /// </summary>
    private void OnDeactivated(object? sender, EventArgs e)
    {
        if (_closing || _suppressDeactivated)
        {
            return;
        }

        CloseSafely();
    }
}

/// <summary>
/// The default value (all zeros) fails IsValid, which is how Calculate reports bad input.
/// </summary>
internal readonly record struct TrayPopupWindowBounds(int X, int Y, int Width, int Height)
{
    internal bool IsValid => Width > 0 && Height > 0;
}

internal readonly record struct TrayPopupPhysicalRect(int Left, int Top, int Right, int Bottom)
{
    internal bool IsValid => Right > Left && Bottom > Top;
}

internal static class TrayPopupWindowBoundsCalculator
{
    /// <summary>
    /// For example, with monitor (0,0,1920,1080), pointer (1900,1070) and a 140x100 popup: x=1900
    /// overflows (2040&gt;1920), so x becomes 1760 and is clamped to [0,1780]. y=970 stays inside
    /// [0,980], giving (1760,970,140,100).
    /// </summary>
    internal static TrayPopupWindowBounds Calculate(
        TrayPopupPhysicalRect monitorBounds,
        int pointerX,
        int pointerY,
        int popupWidth,
        int popupHeight)
    {
        if (!monitorBounds.IsValid || popupWidth <= 0 || popupHeight <= 0)
        {
            return default;
        }

        // Keep every coordinate in the monitor's physical-pixel coordinate space.
        var monitorWidth = (long)monitorBounds.Right - monitorBounds.Left;
        // Widening to long keeps sums such as x plus popupWidth from overflowing int at extreme
        // coordinates.
        var monitorHeight = (long)monitorBounds.Bottom - monitorBounds.Top;
        var x = (long)pointerX;
        if (x + popupWidth > monitorBounds.Right)
        {
            x = (long)pointerX - popupWidth;
        }

        x = ClampToMonitor(x, popupWidth, monitorBounds.Left, monitorWidth);

        // The popup goes above the pointer by default, drops below the pointer if that would cross
        // the top edge, and is pulled up if it then crosses the bottom edge.
        var y = (long)pointerY - popupHeight;
        if (y < monitorBounds.Top)
        {
            y = pointerY;
        }

        if (y + popupHeight > monitorBounds.Bottom)
        {
            y = (long)monitorBounds.Bottom - popupHeight;
        }

        y = ClampToMonitor(y, popupHeight, monitorBounds.Top, monitorHeight);

        // Checked, so any value that does not fit in an int throws OverflowException instead of
        // wrapping.
        checked
        {
            return new TrayPopupWindowBounds((int)x, (int)y, popupWidth, popupHeight);
        }
    }

    /// <summary>
    /// A popup at least as long as the monitor is pinned to the monitor start. Otherwise the
    /// position is clamped so the popup ends at or before the monitor end, for example [Top,
    /// Top+980] for a 100-pixel popup on a 1080-pixel monitor.
    /// </summary>
    private static long ClampToMonitor(long position, int popupLength, int monitorStart, long monitorLength)
    {
        if (popupLength >= monitorLength)
        {
            return monitorStart;
        }

        var monitorEnd = monitorStart + monitorLength - popupLength;
        return Math.Clamp(position, monitorStart, monitorEnd);
    }
}
