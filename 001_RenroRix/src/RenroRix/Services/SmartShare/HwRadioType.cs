/*
 * Radio kinds, with Bluetooth as 0 and Wi-Fi as 1.
 */
namespace RenroRix.Services.SmartShare;

public enum HwRadioType
{
    Bluetooth = 0,
    Wifi = 1
}
