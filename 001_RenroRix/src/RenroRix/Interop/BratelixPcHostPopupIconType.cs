/*
 * Icon choices for host popups, with Empty meaning no icon.
 */
using System.Runtime.CompilerServices;
using RenroRix.Notifications;

namespace RenroRix.Interop;

public enum BratelixPcHostPopupIconType
{
    Empty,
    Information,
    Success,
    Warning,
    Error
}
