/*
 * Implements a templated control-center tile that shows an icon for a FunctionType and runs
 * ExCommand on a left click. The template supplies a Grid named FuncBtn, and its mouse events set
 * IsButtonMouseOver and IsButtonPressed; a click needs both. The icon comes from
 * FunctionIconMap.Resolve and is recomputed when FuncType, Opened, Opening or ForceNormalState
 * change, when the template is applied, on load, and when the map raises MapRefreshed. A right
 * click builds a context menu from ContextMenuItems, and while IsFuncEnabled is false a
 * DisabledTipText tooltip is centered over the enclosing MainViewPage.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.Views;

namespace RenroRix.ControlCenter.Controls;

public class SingleFuncButton : Control
{
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(
            nameof(Description),
            typeof(string),
            typeof(SingleFuncButton),
            new PropertyMetadata(null));

    /// <summary>
    /// Its change callback derives HasErrorTip from this text.
    /// </summary>
    public static readonly DependencyProperty ErrorTipTextProperty =
        DependencyProperty.Register(
            nameof(ErrorTipText),
            typeof(string),
            typeof(SingleFuncButton),
            new PropertyMetadata(null, OnErrorTipTextChanged));

    /// <summary>
    /// Read-only from outside through a private setter; it is true for any non-empty ErrorTipText,
    /// including whitespace-only text such as " ".
    /// </summary>
    public static readonly DependencyProperty HasErrorTipProperty =
        DependencyProperty.Register(
            nameof(HasErrorTip),
            typeof(bool),
            typeof(SingleFuncButton),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register(
            nameof(IconSource),
            typeof(ImageSource),
            typeof(SingleFuncButton),
            new PropertyMetadata(null));

    /// <summary>
    /// Opened, Opening, FuncType and ForceNormalState share OnIconStateChanged, so a change to any
    /// one of them re-resolves IconSource.
    /// </summary>
    public static readonly DependencyProperty OpenedProperty =
        DependencyProperty.Register(
            nameof(Opened),
            typeof(bool),
            typeof(SingleFuncButton),
            new PropertyMetadata(false, OnIconStateChanged));

    public static readonly DependencyProperty OpeningProperty =
        DependencyProperty.Register(
            nameof(Opening),
            typeof(bool),
            typeof(SingleFuncButton),
            new PropertyMetadata(false, OnIconStateChanged));

    public static readonly DependencyProperty ExCommandProperty =
        DependencyProperty.Register(
            nameof(ExCommand),
            typeof(ICommand),
            typeof(SingleFuncButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ExCommandParameterProperty =
        DependencyProperty.Register(
            nameof(ExCommandParameter),
            typeof(object),
            typeof(SingleFuncButton),
            new PropertyMetadata(null));

    /// <summary>
    /// Defaults to Miracast, so a button without an explicit FuncType resolves the Miracast icon.
    /// </summary>
    public static readonly DependencyProperty FuncTypeProperty =
        DependencyProperty.Register(
            nameof(FuncType),
            typeof(FunctionType),
            typeof(SingleFuncButton),
            new PropertyMetadata(FunctionType.Miracast, OnIconStateChanged));

    public static readonly DependencyProperty IsButtonMouseOverProperty =
        DependencyProperty.Register(
            nameof(IsButtonMouseOver),
            typeof(bool),
            typeof(SingleFuncButton),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsButtonPressedProperty =
        DependencyProperty.Register(
            nameof(IsButtonPressed),
            typeof(bool),
            typeof(SingleFuncButton),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ForceNormalStateProperty =
        DependencyProperty.Register(
            nameof(ForceNormalState),
            typeof(bool),
            typeof(SingleFuncButton),
            new PropertyMetadata(false, OnIconStateChanged));

    /// <summary>
    /// Defaults to true. Its callback rebuilds the tooltip, because the disabled tip is attached
    /// only while this is false.
    /// </summary>
    public static readonly DependencyProperty IsFuncEnabledProperty =
        DependencyProperty.Register(
            nameof(IsFuncEnabled),
            typeof(bool),
            typeof(SingleFuncButton),
            new PropertyMetadata(true, OnIsFuncEnabledChanged));

    public static readonly DependencyProperty DisabledTipTextProperty =
        DependencyProperty.Register(
            nameof(DisabledTipText),
            typeof(string),
            typeof(SingleFuncButton),
            new PropertyMetadata(null, OnDisabledTipTextChanged));

    /// <summary>
    /// Only elements of type ContextMenuItem become menu entries; any other element is skipped when
    /// the menu is built.
    /// </summary>
    public static readonly DependencyProperty ContextMenuItemsProperty =
        DependencyProperty.Register(
            nameof(ContextMenuItems),
            typeof(IEnumerable),
            typeof(SingleFuncButton),
            new PropertyMetadata(null));

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string? ErrorTipText
    {
        get => (string?)GetValue(ErrorTipTextProperty);
        set => SetValue(ErrorTipTextProperty, value);
    }

    public bool HasErrorTip
    {
        get => (bool)GetValue(HasErrorTipProperty);
        private set => SetValue(HasErrorTipProperty, value);
    }

    public ImageSource? IconSource
    {
        get => (ImageSource?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public bool Opened
    {
        get => (bool)GetValue(OpenedProperty);
        set => SetValue(OpenedProperty, value);
    }

    public bool Opening
    {
        get => (bool)GetValue(OpeningProperty);
        set => SetValue(OpeningProperty, value);
    }

    public bool ForceNormalState
    {
        get => (bool)GetValue(ForceNormalStateProperty);
        set => SetValue(ForceNormalStateProperty, value);
    }

    public ICommand? ExCommand
    {
        get => (ICommand?)GetValue(ExCommandProperty);
        set => SetValue(ExCommandProperty, value);
    }

    public object? ExCommandParameter
    {
        get => GetValue(ExCommandParameterProperty);
        set => SetValue(ExCommandParameterProperty, value);
    }

    public FunctionType FuncType
    {
        get => (FunctionType)GetValue(FuncTypeProperty);
        set => SetValue(FuncTypeProperty, value);
    }

    public bool IsButtonMouseOver
    {
        get => (bool)GetValue(IsButtonMouseOverProperty);
        set => SetValue(IsButtonMouseOverProperty, value);
    }

    public bool IsButtonPressed
    {
        get => (bool)GetValue(IsButtonPressedProperty);
        set => SetValue(IsButtonPressedProperty, value);
    }

    public bool IsFuncEnabled
    {
        get => (bool)GetValue(IsFuncEnabledProperty);
        set => SetValue(IsFuncEnabledProperty, value);
    }

    public string? DisabledTipText
    {
        get => (string?)GetValue(DisabledTipTextProperty);
        set => SetValue(DisabledTipTextProperty, value);
    }

    public IEnumerable? ContextMenuItems
    {
        get => (IEnumerable?)GetValue(ContextMenuItemsProperty);
        set => SetValue(ContextMenuItemsProperty, value);
    }

    /// <summary>
    /// Points DefaultStyleKey at this type so the control takes the theme style that supplies its
    /// template, including the FuncBtn grid that the mouse handling depends on.
    /// </summary>
    static SingleFuncButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(SingleFuncButton),
            new FrameworkPropertyMetadata(typeof(SingleFuncButton)));
    }

    public SingleFuncButton()
    {
        // Loaded and Unloaded manage the subscription to the static FunctionIconMap.MapRefreshed
        // event, which would otherwise keep this control reachable after it leaves the tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // If the template has no Grid named FuncBtn, no mouse handlers are attached, so the button
        // never runs its command or opens its menu; the tooltip and icon are still set.
        if (GetTemplateChild("FuncBtn") is Grid funcBtn)
        {
            funcBtn.MouseEnter += (_, _) => IsButtonMouseOver = true;
            // Leaving also clears the pressed flag, so pressing, dragging out and releasing after
            // coming back does not count as a click.
            funcBtn.MouseLeave += (_, _) =>
            {
                IsButtonMouseOver = false;
                IsButtonPressed = false;
            };
            funcBtn.MouseLeftButtonDown += OnFuncBtnMouseLeftButtonDown;
            funcBtn.MouseLeftButtonUp += OnFuncBtnMouseLeftButtonUp;
            funcBtn.MouseRightButtonUp += OnFuncBtnMouseRightButtonUp;
        }

        SetToolTip();
        RefreshIcon();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler before adding it keeps a single subscription when Loaded fires more
        // than once, for example after the control moves in the tree.
        FunctionIconMap.MapRefreshed -= RefreshIcon;
        FunctionIconMap.MapRefreshed += RefreshIcon;
        RefreshIcon();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        FunctionIconMap.MapRefreshed -= RefreshIcon;
    }

    /// <summary>
    /// Marks the press and handles the event so it does not route on to ancestors.
    /// </summary>
    private void OnFuncBtnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        IsButtonPressed = true;
        e.Handled = true;
    }

    private void OnFuncBtnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The decision is captured before IsButtonPressed is reset. A click needs a press that
        // began on FuncBtn, the pointer still over it, and no opening in progress.
        var shouldExecute = IsButtonPressed && IsButtonMouseOver && !Opening;
        IsButtonPressed = false;
        // Even a qualifying click is dropped while IsFuncEnabled is false, when ExCommand is null,
        // or when the command refuses ExCommandParameter; the event is handled either way.
        if (shouldExecute &&
            IsFuncEnabled &&
            ExCommand is { } command &&
            command.CanExecute(ExCommandParameter))
        {
            command.Execute(ExCommandParameter);
        }

        e.Handled = true;
    }

    private void OnFuncBtnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Returns without marking the event handled when there is no item source, which leaves the
        // right click to other handlers.
        var contextMenuItems = ContextMenuItems;
        if (contextMenuItems is null)
        {
            return;
        }

        // A new menu is built on every right click, placed at the pointer and shifted 8 pixels up
        // and left.
        var contextMenu = new ContextMenu
        {
            PlacementTarget = this,
            Placement = PlacementMode.MousePoint,
            HorizontalOffset = -8,
            VerticalOffset = -8
        };

        // Both styles are optional; if a resource is not found, the menu or its items keep their
        // default look.
        if (TryFindResource("InterconnectContextMenuStyle") is Style menuStyle)
        {
            contextMenu.Style = menuStyle;
        }

        var itemStyle = TryFindResource("InterconnectContextMenuItemStyle") as Style;
        foreach (var item in contextMenuItems)
        {
            if (item is not ContextMenuItem ctxItem)
            {
                continue;
            }

            // IsEnabled reflects CanExecute(null) when the menu is built and is not refreshed
            // while the menu stays open, so the click handler checks CanExecute again before
            // executing.
            var menuItem = new MenuItem
            {
                Header = ctxItem.Header,
                Style = itemStyle,
                StaysOpenOnClick = false,
                IsEnabled = ctxItem.Command.CanExecute(null)
            };
            menuItem.Click += (_, _) =>
            {
                if (ctxItem.Command.CanExecute(null))
                {
                    ctxItem.Command.Execute(null);
                }
            };
            contextMenu.Items.Add(menuItem);
        }

        // If no element was a ContextMenuItem, nothing opens and the event stays unhandled.
        if (contextMenu.Items.Count == 0)
        {
            return;
        }

        contextMenu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Attaches the custom tooltip only while the function is disabled and DisabledTipText has
    /// visible characters; in every other case the tooltip on this control is cleared.
    /// </summary>
    private void SetToolTip()
    {
        var disabledTipText = DisabledTipText;
        if (!string.IsNullOrWhiteSpace(disabledTipText) && !IsFuncEnabled)
        {
            var toolTip = new ToolTip
            {
                Content = disabledTipText,
                Placement = PlacementMode.Custom,
                PlacementTarget = this,
                CustomPopupPlacementCallback = PlaceDisabledToolTip
            };
            if (TryFindResource("ControlCenterDisabledToolTipStyle") is Style disabledToolTipStyle)
            {
                toolTip.Style = disabledToolTipStyle;
            }

            ToolTipService.SetToolTip(this, toolTip);
            // The tip appears after 250 ms and stays for 5000 ms, with a 100 ms between-show
            // delay.
            ToolTipService.SetShowDuration(this, 5000);
            ToolTipService.SetInitialShowDelay(this, 250);
            ToolTipService.SetBetweenShowDelay(this, 100);
            ToolTipService.SetPlacement(this, PlacementMode.Custom);
            return;
        }

        ToolTipService.SetToolTip(this, null);
    }

    /// <summary>
    /// Centers the tooltip horizontally, over the button or over an enclosing MainViewPage, and
    /// places it 8 pixels above the button.
    /// </summary>
    private CustomPopupPlacement[] PlaceDisabledToolTip(Size popupSize, Size targetSize, Point offset)
    {
        // Fallback when no page is found or the page has no width yet: a 200-wide popup over an
        // 80-wide button gives (80 - 200) / 2 = -60.
        var horizontalOffset = (targetSize.Width - popupSize.Width) / 2;
        var mainView = FindVisualAncestor<MainViewPage>(this);
        if (mainView is not null && mainView.ActualWidth > 0)
        {
            // The tooltip is centered on the MainViewPage rather than the button.
            var mainViewOrigin = TranslatePoint(new Point(), mainView);
            // Example: with a 400-wide page, a 200-wide popup and the button at X = 250 in page
            // coordinates, the offset is (400 - 200) / 2 - 250 = -150, which puts the popup's left
            // edge at page X 100.
            horizontalOffset = (mainView.ActualWidth - popupSize.Width) / 2 - mainViewOrigin.X;
        }

        // Offsets are relative to the button's top-left corner, so a 30-high popup gets Y = -38,
        // leaving an 8-pixel gap above the button.
        var popupOffset = new Point(horizontalOffset, -popupSize.Height - 8);
        return
        [
            new CustomPopupPlacement(popupOffset, PopupPrimaryAxis.Horizontal)
        ];
    }

    /// <summary>
    /// Walks up the visual tree starting from the element itself and returns the first T found, or
    /// null once a parent is null.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject element) where T : DependencyObject
    {
        var current = element;
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private static void OnIconStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SingleFuncButton)d).RefreshIcon();
    }

    /// <summary>
    /// Whitespace-only text counts as an error tip here, unlike DisabledTipText, which is tested
    /// with IsNullOrWhiteSpace.
    /// </summary>
    private static void OnErrorTipTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SingleFuncButton)d).HasErrorTip = !string.IsNullOrEmpty((string?)e.NewValue);
    }

    private static void OnDisabledTipTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SingleFuncButton)d).SetToolTip();
    }

    private static void OnIsFuncEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SingleFuncButton)d).SetToolTip();
    }

    /// <summary>
    /// Shows the opened icon while Opened or Opening is true, unless ForceNormalState overrides it.
    /// For example, Opening = true with ForceNormalState = false resolves opened: true, and
    /// ForceNormalState = true always resolves the normal icon.
    /// </summary>
    private void RefreshIcon()
    {
        IconSource = FunctionIconMap.Resolve(
            FuncType,
            opened: !ForceNormalState && (Opened || Opening));
    }
}
