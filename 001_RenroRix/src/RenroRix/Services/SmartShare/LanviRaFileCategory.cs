/*
 * LanviRa file categories; Unknown is 0, so it is the default.
 */
namespace RenroRix.Services.SmartShare;

public enum LanviRaFileCategory
{
    Unknown = 0,
    Image = 1,
    Video = 2,
    LivePhoto = 3
}
