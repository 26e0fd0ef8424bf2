/*
 * Which Miracast failure to notify about: none, a connect failure, or a disconnect failure.
 */
using RenroRix.ControlCenter.Services;

namespace RenroRix.Notifications;

internal enum MiracastFailureNotificationKind
{
    None,
    ConnectionFailed,
    DisconnectFailed
}
