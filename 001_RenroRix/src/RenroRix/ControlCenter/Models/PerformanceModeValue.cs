/*
 * Performance modes, whose values jump from 3 to 10, so they are not contiguous.
 */
namespace RenroRix.ControlCenter.Models;

public enum PerformanceModeValue
{
    Silence = 0,
    Balance = 1,
    Speed = 2,
    Decepticon = 3,
    Intelligent = 10,
    LongBatteryLife = 11
}
