/*
 * Device categories with fixed values 0 through 6, so each number stays tied to its name.
 */
namespace RenroRix.ControlCenter.Models;

public enum DeviceType
{
    Phone = 0,
    Pad = 1,
    TV = 2,
    Earphone = 3,
    Camera = 4,
    Car = 5,
    More = 6
}
