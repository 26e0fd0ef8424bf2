/*
 * Buttons a camera exception notification can offer: Confirm or GotIt.
 */
namespace RenroRix.ControlCenter.Services;

internal enum CameraExceptionNotificationButton
{
    Confirm,
    GotIt
}
