/*
 * Chooses a WPF template per notification from a resource keyed on its Type, falling back to a
 * shared common template.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenroRix.Notifications;

/// <summary>
/// Selects DataTemplate for notification items based on NotificationType.
/// </summary>
public class NotificationTemplateSelector : DataTemplateSelector
{
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is not NotificationItem notif)
            return base.SelectTemplate(item, container);

        // The key is the Type value's text with "Template" appended, resolved through the
        // container's resource lookup.
        var key = $"{notif.Type}Template";

        if (container is FrameworkElement fe)
        {
            if (fe.TryFindResource(key) is DataTemplate dt)
                return dt;
        }

        // If CommonTemplate is also missing, this returns null rather than the base result.
        if (container is FrameworkElement host)
            return host.TryFindResource("CommonTemplate") as DataTemplate;

        return base.SelectTemplate(item, container);
    }
}
