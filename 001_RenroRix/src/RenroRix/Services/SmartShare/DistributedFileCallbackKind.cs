/*
 * Distributed-file callback kinds: server open or close, and showing or closing toasts, numbered 0
 * to 4.
 */
namespace RenroRix.Services.SmartShare;

internal enum DistributedFileCallbackKind
{
    ServerOpenClose = 0,
    ShowToast = 1,
    ShowP2PConflictToast = 2,
    ShowPermissionAuthenticationToast = 3,
    ClosePermissionAuthenticationToast = 4
}
