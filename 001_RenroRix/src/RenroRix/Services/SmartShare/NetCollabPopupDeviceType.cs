/*
 * Popup device kinds, with only 1 and 3 defined; the default 0 names no member.
 */
namespace RenroRix.Services.SmartShare;

public enum NetCollabPopupDeviceType
{
    Phone = 1,
    Car = 3
}
