/*
 * Code-behind for the control center page that runs the account avatar menu, the username tooltip
 * and drag-to-reorder of the added function buttons in edit mode. A left press on a function
 * button records a pending drag. Once the pointer passes the system drag distance, BeginDrag adds
 * a floating preview, dims the button's container and captures the mouse. Each later move maps the
 * pointer to a grid cell, asks the view model to move the item there and slides the other items
 * from their old spots. Mouse up, lost capture or unload all finish through EndDrag, which resets
 * the shared drag fields.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RenroRix.ControlCenter.Controls;
using RenroRix.ControlCenter.Models;
using RenroRix.ControlCenter.ViewModels;

namespace RenroRix.ControlCenter.Views;

public partial class MainViewPage : UserControl
{
    /// <summary>
    /// Cell maths in CalculateTargetIndex assumes the items panel lays out exactly this many
    /// columns; if the panel's column count changes, this must change with it.
    /// </summary>
    private const int FunctionColumnCount = 4;
    private static readonly Duration ReorderAnimationDuration = new(TimeSpan.FromMilliseconds(160));

    /// <summary>
    /// A non-null _dragSource means a drag is pending or running; the other drag fields are only
    /// meaningful while it is set.
    /// </summary>
    private FunctionSingleCommandModel? _dragSource;
    private FrameworkElement? _dragSourceElement;
    private ContentPresenter? _dragSourceContainer;
    /// <summary>
    /// Start point is in items-control coordinates for the threshold test; the grab offset is
    /// relative to the pressed button so the preview keeps the cursor at the same spot on it.
    /// </summary>
    private Point _dragStartPoint;
    private Point _dragGrabOffset;
    private bool _isDragging;
    /// <summary>
    /// Re-entrancy guard: releasing capture inside EndDrag raises LostMouseCapture, whose handler
    /// would otherwise call EndDrag again.
    /// </summary>
    private bool _isEndingDrag;
    /// <summary>
    /// Both stay null when no adorner layer exists or creating the preview threw; the drag then
    /// runs without a floating preview.
    /// </summary>
    private DragPreviewAdorner? _dragAdorner;
    private AdornerLayer? _dragAdornerLayer;

    static MainViewPage()
    {
        // A class handler runs for every instance, so the device center status is refreshed each
        // time any page loads, not only the first time.
        EventManager.RegisterClassHandler(
            typeof(MainViewPage),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnPerformanceModePageLoaded));
    }

    private static void OnPerformanceModePageLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is MainViewPage { DataContext: ControlCenterViewModel viewModel })
        {
            // The task is discarded, so the load does not wait for the refresh and its errors are
            // not observed here.
            _ = viewModel.RefreshDeviceCenterStatusAsync();
        }
    }

    /// <summary>
    /// Index in SingleFunctionModels where the dragged item last sat, or -1 with no drag; it stops
    /// repeated moves while the pointer stays in one cell.
    /// </summary>
    private int _lastTargetIndex = -1;

    public MainViewPage()
    {
        InitializeComponent();
        // Closing the menu and ending any drag on unload keeps mouse capture and the preview
        // adorner from outliving the page.
        Unloaded += (_, _) =>
        {
            CloseAvatarMenu();
            EndDrag();
        };
    }

    private void OnUserNicknameToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is not TextBlock { ToolTip: ToolTip toolTip })
            return;

        // When the trimmer is enabled the block shows shortened text, so the tooltip takes the
        // full stored text instead of the visible one.
        var text = sender is TextBlock { } textBlock && EmojiTextTrimmer.GetIsEnabled(textBlock)
            ? EmojiTextTrimmer.GetFullText(textBlock)
            : (sender is Emoji.Wpf.TextBlock emojiBlock ? emojiBlock.Text : ((TextBlock)sender).Text);

        if (toolTip.Content is Emoji.Wpf.TextBlock tip)
        {
            tip.Text = text;
            // TryFindResource yields null if the key is missing or the resource is not a
            // SolidColorBrush, which leaves the foreground unset.
            tip.Foreground = Application.Current.TryFindResource("UsernameToolTipForegroundBrush") as System.Windows.Media.SolidColorBrush;
        }
        else if (toolTip.Content is TextBlock plainTip)
        {
            plainTip.Text = text;
            plainTip.Foreground = Application.Current.TryFindResource("UsernameToolTipForegroundBrush") as System.Windows.Media.SolidColorBrush;
        }

        toolTip.PlacementTarget = AccountHeaderGrid;
        // Applying the template first makes the tooltip's Border exist, so the search below can
        // recolour it before it is shown.
        toolTip.ApplyTemplate();

        if (FindVisualChild<Border>(toolTip) is { } toolTipBorder)
        {
            toolTipBorder.Background = Application.Current.TryFindResource("UsernameToolTipBackgroundBrush") as System.Windows.Media.SolidColorBrush;
            toolTipBorder.BorderBrush = Application.Current.TryFindResource("UsernameToolTipBorderBrush") as System.Windows.Media.SolidColorBrush;
        }
    }

    private CustomPopupPlacement[] PlaceUsernameToolTip(Size popupSize, Size targetSize, Point offset)
    {
        // Without a window there is no origin to measure from, so a fixed offset relative to the
        // target is used.
        var window = Window.GetWindow(this);
        if (window is null)
            return [new CustomPopupPlacement(new Point(-40, -152), PopupPrimaryAxis.None)];

        var topLeft = AccountHeaderGrid.TransformToAncestor(window).Transform(new Point());
        // The result is relative to the target, so the popup's left edge lands at a fixed window X
        // of 36: a header at X=20 gives centeredX=16, and 20+16=36.
        var centeredX = 76 - topLeft.X - 40;
        return [new CustomPopupPlacement(new Point(centeredX + offset.X, -152 + offset.Y), PopupPrimaryAxis.None)];
    }

    private void OnAccountMenuClick(object sender, RoutedEventArgs e)
    {
        // Without a view model the click is swallowed so nothing else reacts to it.
        if (sender is not FrameworkElement || ViewModel is not { } viewModel)
        {
            e.Handled = true;
            return;
        }

        if (viewModel.IsLoggedIn)
            SetAvatarMenuOpen(AvatarMenuPanel.Visibility != Visibility.Visible);
        else
        {
            CloseAvatarMenu();
            // Logged-out users get the avatar command instead of the menu; it is started without
            // awaiting.
            _ = viewModel.AvatarClickCommand.ExecuteAsync(null);
        }
        e.Handled = true;
    }

    private void OnAccountMenuPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Unlike a left click this only opens, never toggles, and the event is handled even when
        // nothing opens.
        if (sender is FrameworkElement && ViewModel is { IsLoggedIn: true })
            SetAvatarMenuOpen(true);
        e.Handled = true;
    }

    private void OnAvatarManageClick(object sender, RoutedEventArgs e)
    {
        CloseAvatarMenu();
        if (ViewModel is { } viewModel)
            viewModel.ManageAccountCommand.Execute(null);
        e.Handled = true;
    }

    private void OnAvatarLogoutClick(object sender, RoutedEventArgs e)
    {
        CloseAvatarMenu();
        if (ViewModel is { } viewModel)
            _ = viewModel.LogoutCommand.ExecuteAsync(null);
        e.Handled = true;
    }

    private void OnPagePreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Preview handling sees presses anywhere on the page first; presses inside the menu or on
        // its button are left alone so their own handlers decide.
        if (AvatarMenuPanel.Visibility != Visibility.Visible ||
            AvatarMenuPanel.IsMouseOver ||
            AccountMenuButton.IsMouseOver)
            return;

        CloseAvatarMenu();
    }

    private void OnPageIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Hiding the page closes the menu so it is not still open when the page returns.
        if (e.NewValue is bool visible && !visible)
            CloseAvatarMenu();
    }

    private void SetAvatarMenuOpen(bool isOpen)
    {
        AvatarMenuPanel.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseAvatarMenu() => SetAvatarMenuOpen(false);

    private ControlCenterViewModel? ViewModel => DataContext as ControlCenterViewModel;

    private void OnEditButtonPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
            return;
        if (ViewModel is not { IsEditing: true })
            return;
        if (sender is not FrameworkElement { DataContext: FunctionSingleCommandModel model } element)
            return;

        // Presses on the add or remove badge must stay plain clicks, so any pending drag is
        // dropped.
        if (IsEditBadgeSource(e.OriginalSource as DependencyObject))
        {
            ClearPendingDrag();
            return;
        }

        _dragSource = model;
        _dragSourceContainer = GetContainer(model);
        _dragSourceElement = element;
        _dragStartPoint = e.GetPosition(AddedFunctionsItemsControl);
        _dragGrabOffset = e.GetPosition(element);
        // Starting from the source's own index means hovering its own cell does not trigger a
        // move.
        _lastTargetIndex = ViewModel.SingleFunctionModels.IndexOf(model);
    }

    private void OnEditAreaPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragSource is null || _dragSourceElement is null)
            return;

        // If the button was released without a mouse up reaching this page, the drag is ended
        // here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndDrag();
            return;
        }

        var current = e.GetPosition(AddedFunctionsItemsControl);
        if (!_isDragging)
        {
            // Both axes must stay under the system distance to keep waiting; moving far enough on
            // either one starts the drag.
            if (Math.Abs(current.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // BeginDrag fails only when the source fields are null, and then the pending state is
            // cleared.
            if (!BeginDrag(current))
            {
                ClearPendingDrag();
                return;
            }
        }

        UpdateDragPreviewPosition(current);
        MoveDraggedButton(current);
        // Handling the move keeps child controls from reacting while a drag is active.
        e.Handled = true;
    }

    private void OnEditAreaPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragSource is null)
            return;

        var wasDragging = _isDragging;
        EndDrag();

        // A press and release without a real drag is left unhandled so the button still gets its
        // click.
        if (wasDragging)
            e.Handled = true;
    }

    private void OnEditAreaLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can be lost to another window or control; the guard skips the loss that EndDrag
        // causes itself.
        if (!_isEndingDrag && _dragSource is not null)
            EndDrag();
    }

    private bool BeginDrag(Point current)
    {
        if (_dragSourceElement is null || _dragSource is null)
            return false;

        try
        {
            _dragAdornerLayer = AdornerLayer.GetAdornerLayer(this);
            if (_dragAdornerLayer is not null)
            {
                _dragAdorner = new DragPreviewAdorner(this, _dragSourceElement, _dragGrabOffset);
                UpdateDragPreviewPosition(current);
                _dragAdornerLayer.Add(_dragAdorner);
            }
        }
        catch
        {
            _dragAdorner = null;
            _dragAdornerLayer = null;
        }

        _isDragging = true;
        UpdateDraggedContainer();
        // SubTree capture keeps move and up events coming to the page even when the pointer leaves
        // it.
        Mouse.Capture(this, CaptureMode.SubTree);
        return true;
    }

    private void UpdateDragPreviewPosition(Point itemsControlPoint)
    {
        if (_dragAdorner is null)
            return;

        // The adorner lives on the page's adorner layer, so the point is converted from
        // items-control to page coordinates.
        var point = AddedFunctionsItemsControl.TranslatePoint(itemsControlPoint, this);
        _dragAdorner.UpdatePosition(point);
    }

    private void MoveDraggedButton(Point itemsControlPoint)
    {
        // If edit mode was turned off mid-drag, the drag is abandoned.
        if (ViewModel is not { IsEditing: true } || _dragSource is null)
        {
            EndDrag();
            return;
        }

        var panel = FindVisualChild<UniformGrid>(AddedFunctionsItemsControl);
        // The first UniformGrid in the items control's tree is taken as the items panel; zero size
        // means it is not laid out yet.
        if (panel is null || panel.ActualWidth <= 0 || panel.ActualHeight <= 0)
            return;

        var point = AddedFunctionsItemsControl.TranslatePoint(itemsControlPoint, panel);
        var targetIndex = CalculateTargetIndex(panel, point, ViewModel.SingleFunctionModels.Count);
        if (targetIndex < 0 || targetIndex == _lastTargetIndex)
            return;

        var target = ViewModel.SingleFunctionModels[targetIndex];
        if (target == _dragSource)
        {
            _lastTargetIndex = targetIndex;
            return;
        }

        // Positions are recorded before the move so the other items can animate from where they
        // were.
        var oldPositions = CaptureItemPositions(ViewModel);
        ViewModel.MoveButton(_dragSource, target);
        // Forcing layout gives the containers their new positions before the animation measures
        // them.
        AddedFunctionsItemsControl.UpdateLayout();
        AnimateItemsFromOldPositions(ViewModel, oldPositions);
        // The dragged item's container may have changed after the move, so it is looked up again
        // and dimmed.
        UpdateDraggedContainer();
        _lastTargetIndex = ViewModel.SingleFunctionModels.IndexOf(_dragSource);
    }

    /// <summary>
    /// Example: 10 items, 4 columns gives 3 rows; on a 400x300 panel cells are 100x100, so
    /// (250,150) maps to row 1, column 2, index 6, while (350,250) gives 11, clamped to 9 so empty
    /// trailing cells pick the last item.
    /// </summary>
    private static int CalculateTargetIndex(UniformGrid panel, Point point, int itemCount)
    {
        if (itemCount <= 0)
            return -1;

        // Points above the panel map to the first item and points below it to the last; X outside
        // the panel is clamped to the edge columns.
        if (point.Y < 0)
            return 0;
        if (point.Y >= panel.ActualHeight)
            return itemCount - 1;

        const int columns = FunctionColumnCount;
        var rows = Math.Max(1, (int)Math.Ceiling(itemCount / (double)columns));
        var cellWidth = panel.ActualWidth / columns;
        var cellHeight = panel.ActualHeight / rows;
        if (cellWidth <= 0 || cellHeight <= 0)
            return -1;

        var column = Math.Clamp((int)(point.X / cellWidth), 0, columns - 1);
        var row = Math.Clamp((int)(point.Y / cellHeight), 0, rows - 1);
        return Math.Min(row * columns + column, itemCount - 1);
    }

    /// <summary>
    /// Points are in items-control coordinates; items with no generated container are left out and
    /// later skipped.
    /// </summary>
    private Dictionary<FunctionSingleCommandModel, Point> CaptureItemPositions(ControlCenterViewModel viewModel)
    {
        var positions = new Dictionary<FunctionSingleCommandModel, Point>();
        foreach (var item in viewModel.SingleFunctionModels)
        {
            if (GetContainer(item) is { } container)
                positions[item] = container.TranslatePoint(new Point(), AddedFunctionsItemsControl);
        }

        return positions;
    }

    private void AnimateItemsFromOldPositions(
        ControlCenterViewModel viewModel,
        IReadOnlyDictionary<FunctionSingleCommandModel, Point> oldPositions)
    {
        foreach (var item in viewModel.SingleFunctionModels)
        {
            // The dragged item is skipped because its floating preview shows it.
            if (item == _dragSource || !oldPositions.TryGetValue(item, out var oldPosition))
                continue;

            if (GetContainer(item) is not { } container)
                continue;

            if (container.RenderTransform is not TranslateTransform transform)
            {
                transform = new TranslateTransform();
                container.RenderTransform = transform;
            }

            // TranslatePoint includes the render transform, so any running slide is cleared and
            // zeroed before the new position is measured.
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            transform.X = 0;
            transform.Y = 0;

            var newPosition = container.TranslatePoint(new Point(), AddedFunctionsItemsControl);
            var deltaX = oldPosition.X - newPosition.X;
            var deltaY = oldPosition.Y - newPosition.Y;
            // Shifts under half a pixel are not animated.
            if (Math.Abs(deltaX) < 0.5 && Math.Abs(deltaY) < 0.5)
                continue;

            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            transform.BeginAnimation(
                TranslateTransform.XProperty,
                new DoubleAnimation(deltaX, 0, ReorderAnimationDuration)
                {
                    EasingFunction = easing,
                    FillBehavior = FillBehavior.Stop
                });
            transform.BeginAnimation(
                TranslateTransform.YProperty,
                new DoubleAnimation(deltaY, 0, ReorderAnimationDuration)
                {
                    EasingFunction = easing,
                    FillBehavior = FillBehavior.Stop
                });
        }
    }

    private void UpdateDraggedContainer()
    {
        // The old container is restored to full opacity before the current one is dimmed, so only
        // one stays faded.
        if (_dragSourceContainer is not null)
            _dragSourceContainer.Opacity = 1;

        _dragSourceContainer = _dragSource is null ? null : GetContainer(_dragSource);
        if (_dragSourceContainer is not null)
            _dragSourceContainer.Opacity = 0.25;
    }

    private ContentPresenter? GetContainer(FunctionSingleCommandModel model) =>
        AddedFunctionsItemsControl.ItemContainerGenerator.ContainerFromItem(model) as ContentPresenter;

    private void EndDrag()
    {
        // Repeat calls are ignored while a call is already running.
        if (_isEndingDrag)
            return;

        _isEndingDrag = true;
        try
        {
            if (_dragSourceContainer is not null)
                _dragSourceContainer.Opacity = 1;
            if (_dragAdorner is not null && _dragAdornerLayer is not null)
                _dragAdornerLayer.Remove(_dragAdorner);
            if (Mouse.Captured == this)
                ReleaseMouseCapture();
        }
        finally
        {
            _dragSource = null;
            _dragSourceElement = null;
            _dragSourceContainer = null;
            _dragAdorner = null;
            _dragAdornerLayer = null;
            _lastTargetIndex = -1;
            _isDragging = false;
            _isEndingDrag = false;
        }
    }

    private void ClearPendingDrag()
    {
        // A started drag needs the full teardown; a pending one only holds fields, so clearing
        // them is enough.
        if (_isDragging)
        {
            EndDrag();
            return;
        }

        _dragSource = null;
        _dragSourceElement = null;
        _dragSourceContainer = null;
        _lastTargetIndex = -1;
    }

    private static bool IsEditBadgeSource(DependencyObject? source)
    {
        // Walks up from the pressed element toward the root, so a press on any part inside a badge
        // button counts.
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Button { Tag: "EditRemoveButton" or "EditAddButton" })
                return true;
        }

        return false;
    }

    /// <summary>
    /// Depth-first search returning the first match at any depth, or null if there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;

            var result = FindVisualChild<T>(child);
            if (result is not null)
                return result;
        }

        return null;
    }
}
