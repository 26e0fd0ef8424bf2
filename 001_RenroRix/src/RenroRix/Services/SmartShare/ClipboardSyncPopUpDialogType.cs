/*
 * Kinds of clipboard sync popup dialog, numbered explicitly from 0 to 3.
 */
namespace RenroRix.Services.SmartShare;

public enum ClipboardSyncPopUpDialogType
{
    SyncTip = 0,
    Progress = 1,
    ConflictTip = 2,
    RtkErrorTip = 3
}
