/*
 * Pad drag-and-drop results; NoError is 0, so the default means no error.
 */
namespace RenroRix.Services.SmartShare;

public enum PadDragDropResult
{
    NoError = 0,
    ChannelCreateFailed = 1,
    ChannelReleased = 2,
    TransferFailed = 3,
    UserCancelled = 4
}
