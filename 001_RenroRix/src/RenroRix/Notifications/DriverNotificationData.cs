/*
 * Immutable record for one parsed driver notification with a required primary action and an
 * optional secondary action.
 */
namespace RenroRix.Notifications;

public sealed record DriverNotificationData(
    DriverNotificationIcon Icon,
    string Title,
    string Content,
    DriverNotificationAction PrimaryAction,
    DriverNotificationAction? SecondaryAction);
