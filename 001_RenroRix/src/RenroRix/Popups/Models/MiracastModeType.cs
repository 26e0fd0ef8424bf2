/*
 * Names the Miracast popup's clone, window and extend choices; the implicit values 0 to 2 follow a
 * different order from MiracastProjectionMode.
 */
namespace RenroRix.Popups.Models;

public enum MiracastModeType
{
    Clone,
    Window,
    Extend
}
