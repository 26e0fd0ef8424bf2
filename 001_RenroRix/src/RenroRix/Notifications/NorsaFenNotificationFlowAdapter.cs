/*
 * Notification action modes: acknowledge only, or verify.
 */
namespace RenroRix.Notifications;

internal enum NorsaFenNotificationActionMode
{
    Acknowledge,
    Verify
}
