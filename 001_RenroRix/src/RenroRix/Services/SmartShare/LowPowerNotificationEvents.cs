/*
 * Immutable event records for a device's low-battery alert and its power-saving activation.
 */
namespace RenroRix.Services.SmartShare;

public sealed record LowPowerNotificationArrivedEvent(string DeviceName, int Level, int EstimatedMinutes);

public sealed record LowPowerNotificationPowerSavingModeActivatedEvent(string DeviceName);
