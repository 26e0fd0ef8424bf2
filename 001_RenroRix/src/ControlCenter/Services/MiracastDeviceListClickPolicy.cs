using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

internal enum MiracastListClickAction
{
    ShowModeSelector,
    StartClone,
    StartExtend,
    ShowWindowSelector
}
