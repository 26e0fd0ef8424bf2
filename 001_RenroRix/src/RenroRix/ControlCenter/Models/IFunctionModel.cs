/*
 * Contract for one control-center function: its type, its description, its command, and settable
 * flags for opened, opening, busy and enabled.
 */
using System.Windows.Input;

namespace RenroRix.ControlCenter.Models;

public interface IFunctionModel
{
    string Description { get; }
    FunctionType FuncType { get; }
    ICommand ButtonAction { get; }

    bool Opened { get; set; }
    bool Opening { get; set; }
    bool IsBusy { get; set; }
    bool Enable { get; set; }
}
