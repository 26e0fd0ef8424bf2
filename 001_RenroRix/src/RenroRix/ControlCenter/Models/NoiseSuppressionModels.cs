/*
 * Microphone modes and list item layouts for noise suppression, both numbered from 1.
 */
namespace RenroRix.ControlCenter.Models;

public enum NsMicType
{
    Single = 1,
    Multi = 2,
    External = 3,
    SmartTrack = 4
}

public enum NsItemType
{
    SingleLine = 1,
    DoubleLine = 2
}
