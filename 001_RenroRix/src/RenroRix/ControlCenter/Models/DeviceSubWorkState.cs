/*
 * Sub-work states with aliases: Openning equals Opening, InActive equals Normal, and Openned and
 * OpenState equal Opened.
 */
namespace RenroRix.ControlCenter.Models;

public enum DeviceSubWorkState
{
    Normal = 0,
    Opening = 1,
    Opened = 2,
    Failed = 3,
    Openning = 1,
    Openned = 2,
    InActive = 0,
    OpenState = 2,
    Closing = 4
}
