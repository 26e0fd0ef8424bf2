/*
 * LanviRa dialog kinds, numbered explicitly from 0 to 3.
 */
namespace RenroRix.Services.SmartShare;

public enum LanviRaDialogType
{
    MiracastSet = 0,
    FilePathNotExist = 1,
    OtherBusinessBusy = 2,
    NoWifi = 3
}
