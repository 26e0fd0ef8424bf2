/*
 * A ulong flag set of synergy modes with phones, pads, TVs, network and camera. Each mode takes
 * one bit, from 0 to 12, so several modes can be set together. None is zero.
 */
namespace RenroRix.ControlCenter.Models;

[Flags]
public enum DeviceSynergyState : ulong
{
    None = 0ul,
    PhoneCamera = 1ul << 0,
    PhoneScreen = 1ul << 1,
    PhoneCall = 1ul << 2,
    PhoneCast = 1ul << 3,
    PadShare = 1ul << 4,
    PadCastClone = 1ul << 5,
    PadCastExtend = 1ul << 6,
    PadScreenClone = 1ul << 7,
    TVCastClone = 1ul << 8,
    TVCastExtend = 1ul << 9,
    NetCollab = 1ul << 10,
    CameraSynthesis = 1ul << 11,
    TVCastWindow = 1ul << 12
}
