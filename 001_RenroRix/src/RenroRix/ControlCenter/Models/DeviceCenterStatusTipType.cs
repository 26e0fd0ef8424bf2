/*
 * Kinds of status tip the device center can show, one per condition.
 */
namespace RenroRix.ControlCenter.Models;

public enum DeviceCenterStatusTipType
{
    InterconnectDisabled,
    PowerSave,
    InterconnectPowerSaving,
    NotLoggedIn
}
