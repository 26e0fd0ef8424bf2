/*
 * Immutable record pairing a button text with an integer intent value.
 */
namespace RenroRix.Notifications
{
    public sealed record DriverNotificationAction(
        string Text,
        int Intent);
}
