/*
 * Immutable device center status message with an optional action label and command.
 */
#nullable enable
using System.Windows.Input;

namespace RenroRix.ControlCenter.Models;

public sealed record DeviceCenterStatusTip(
    DeviceCenterStatusTipType Type,
    string Message,
    string? ActionText,
    ICommand? ActionCommand
);
