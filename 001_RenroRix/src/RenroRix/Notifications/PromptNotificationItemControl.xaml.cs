/*
 * Code-behind for one notification entry. It turns its NotificationItem data context into a list
 * of action buttons and relays hover and close requests to that item. When the data context
 * changes, it moves a weak property-change subscription to the new item and rebuilds
 * ActionButtons, and later changes to the button properties rebuild the list again. Close requests
 * run the item's CloseCommand when it can execute and otherwise close the item through
 * NotificationService.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RenroRix.Notifications;

public partial class PromptNotificationItemControl : UserControl
{
    private NotificationItem? _notificationItem;

    public PromptNotificationItemControl()
    {
        InitializeComponent();
    }

    public ObservableCollection<PromptNotificationButton> ActionButtons { get; } =
        new ObservableCollection<PromptNotificationButton>();

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_notificationItem != null)
        {
            // The weak event manager keeps the item's event from holding this control alive.
            // string.Empty subscribes to changes of every property.
            PropertyChangedEventManager.RemoveHandler(_notificationItem, OnNotificationItemPropertyChanged,
                string.Empty);
        }

        // A data context that is not a NotificationItem leaves the field null, and the rebuild
        // then only empties the list.
        _notificationItem = e.NewValue as NotificationItem;
        if (_notificationItem != null)
        {
            PropertyChangedEventManager.AddHandler(_notificationItem, OnNotificationItemPropertyChanged,
                string.Empty);
        }

        RebuildActionButtons();
    }

    private void OnNotificationItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means any property may have changed, so it also triggers a
        // rebuild.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(NotificationItem.LeftButtonText)
            || e.PropertyName == nameof(NotificationItem.LeftButtonCommand)
            || e.PropertyName == nameof(NotificationItem.RightButtonText)
            || e.PropertyName == nameof(NotificationItem.RightButtonCommand)
            || e.PropertyName == nameof(NotificationItem.EndButtonText)
            || e.PropertyName == nameof(NotificationItem.EndButtonCommand)
            || e.PropertyName == nameof(NotificationItem.ShowProgress))
        {
            RebuildActionButtons();
        }
    }

    private void RebuildActionButtons()
    {
        // The list is cleared first, so a rebuild never duplicates buttons.
        ActionButtons.Clear();
        var item = _notificationItem;
        if (item == null)
        {
            return;
        }

        // The order is left, right, end, then the optional info icon. Start buttons receive their
        // current list position, so with no left button the right one gets index 0.
        AddButton(item.LeftButtonText, item.LeftButtonCommand);
        AddButton(item.RightButtonText, item.RightButtonCommand);
        AddEndButton(item.EndButtonText, item.EndButtonCommand);
        if (item.ShowEndButtonInfoIcon)
        {
            ActionButtons.Add(PromptNotificationButton.CreateInfoIcon());
        }
    }

    private void AddButton(string? text, ICommand? command)
    {
        // A button needs both non-empty text and a command; if either is missing, the button is
        // skipped.
        if (string.IsNullOrEmpty(text) || command == null)
        {
            return;
        }

        ActionButtons.Add(PromptNotificationButton.CreateStart(text!, command, ActionButtons.Count));
    }

    private void AddEndButton(string? text, ICommand? command)
    {
        if (string.IsNullOrEmpty(text) || command == null)
        {
            return;
        }

        ActionButtons.Add(PromptNotificationButton.CreateEnd(text!, command));
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        // IsHovering is changed only for items that opt in with PauseOnHover.
        if (_notificationItem?.PauseOnHover == true)
        {
            _notificationItem.IsHovering = true;
        }
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        if (_notificationItem?.PauseOnHover == true)
        {
            _notificationItem.IsHovering = false;
        }
    }

    private void OnCloseRequested(object sender, RoutedEventArgs e)
    {
        if (DataContext is not NotificationItem item)
        {
            return;
        }

        if (item.CloseCommand?.CanExecute(null) == true)
        {
            item.CloseCommand.Execute(null);
        }
        else
        {
            NotificationService.Instance.Close(item);
        }
    }
}
