/*
 * Pad extend positions, with -1 for unknown and 0 to 7, matching MiracastMonitorPosition.
 */
namespace RenroRix.Services.SmartShare;

public enum PadExtendPosition
{
    Unknown = -1,
    Top = 0,
    Bottom = 1,
    LeftTop = 2,
    Left = 3,
    LeftBottom = 4,
    RightTop = 5,
    Right = 6,
    RightBottom = 7
}
