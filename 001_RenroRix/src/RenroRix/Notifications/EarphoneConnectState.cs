/*
 * Earphone connection stages, with Origin as the zero default value.
 */
namespace RenroRix.Notifications;

public enum EarphoneConnectState
{
    Origin,
    Disconnected,
    Connected,
    RequestConnect,
    Connecting,
    CloudConnecting,
    Failed
}
