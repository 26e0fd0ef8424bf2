/*
 * What triggered the first power-save prompt: a pending change, a completed change, or a
 * heartbeat.
 */
namespace RenroRix.Notifications;

internal enum FirstPowerSavePromptSource
{
    PendingModeChange,
    ModeAlreadyChanged,
    Heartbeat
}
