/*
 * Window close enumerations, each with Invalid as the zero default.
 */
namespace RenroRix.WebView;

internal enum WindowEventCloseAction
{
    Invalid = 0,
    HideWindow = 1,
    RequestClientClose = 2,
}

internal enum ClientWindowCloseDecision
{
    Invalid = 0,
    KeepOpen = 1,
    CloseClient = 2,
}
