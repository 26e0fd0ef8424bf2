/*
 * Declares the LanviRa view's state enums: its exception state, where the chosen file came from,
 * and which visual state the transfer shows.
 */
namespace RenroRix.LanviRa.ViewModels;

public enum LanviRaExceptionState
{
    None,
    ServiceDisconnected,
    FeatureDisabled,
    RadioOff,
    Searching
}

public enum LanviRaSelectedFileSource
{
    None,
    FileSelector,
    ExplorerContextMenu
}

public enum LanviRaTransferVisualState
{
    Initial,
    Ready,
    Sending,
    Receiving,
    Succeeded,
    ReceivedSuccess,
    Failed,
    ReceivedFailed,
    Rejected,
    Busy,
    Canceled,
    Waiting,
    Negotiating
}
