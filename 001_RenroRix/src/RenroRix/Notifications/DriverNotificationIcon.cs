/*
 * Icon shown on driver notifications: warning, success, or update.
 */
namespace RenroRix.Notifications;

public enum DriverNotificationIcon
{
    Warning,
    Success,
    Update
}
