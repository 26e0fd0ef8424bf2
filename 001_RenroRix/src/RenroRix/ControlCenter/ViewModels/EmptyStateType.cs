/*
 * What an empty list area shows: nothing, service off, radio off, searching, or no devices.
 */
namespace RenroRix.ControlCenter.ViewModels;

public enum EmptyStateType
{
    None,
    ServiceOff,
    RadioOff,
    Searching,
    NoDevice
}
