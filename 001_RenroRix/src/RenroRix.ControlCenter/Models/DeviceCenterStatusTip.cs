#nullable enable
using System.Windows.Input;

namespace RenroRix.ControlCenter.Models;

public enum DeviceCenterStatusTipType
{
    Info,
    Warning
}

public sealed record DeviceCenterStatusTip(
    DeviceCenterStatusTipType Type,
    string Message,
    string? ActionText,
    ICommand? ActionCommand
);
