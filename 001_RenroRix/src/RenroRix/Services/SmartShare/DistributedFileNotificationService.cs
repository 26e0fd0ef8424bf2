/*
 * Declares the value records carried by distributed-file and permission-authentication
 * notifications, and maps incoming RPC data onto enums. TryGetCallbackKind recognises only five
 * exact event method names, each built from EventPrefix and a suffix. ParseConflictBusinessType
 * turns numeric session types into conflict categories. The record structs compare by value.
 */
namespace RenroRix.Services.SmartShare;

public readonly record struct DistributedFileToastRequest(
    int Id,
    string Title,
    string Content,
    DistributedFileDeviceType DeviceType,
    string DeviceId);

public readonly record struct DistributedFileP2PConflictRequest(
    string DeviceName,
    DistributedFileConflictBusinessType BusinessType);

public readonly record struct NorsaFenPermissionAuthenticationRequest(
    string DeviceName,
    NorsaFenDialogType Type);

public readonly record struct DistributedFileServerStateChange(string DeviceId, bool Open);

internal static class DistributedFileProtocol
{
    /// <summary>
    /// Incoming event names share this prefix. The three outgoing method names below do not use it.
    /// </summary>
    internal const string EventPrefix = "smartshare.distributedFile.event.";
    internal const string ToastResponseMethod = "smartshare.distributedFile.distFile.toastResponse";
    internal const string CancelAuthenticationMethod = "smartshare.distributedFile.norsaFen.cancelAuthentication";
    internal const string StartAccessAuthenticationMethod = "smartshare.distributedFile.norsaFen.startAccessAuthentication";

    internal static bool TryGetCallbackKind(string method, out DistributedFileCallbackKind kind)
    {
        // A switch on strings matches exactly and is case-sensitive, so a name that differs only
        // in case is not recognised.
        switch (method)
        {
            case EventPrefix + "server.openClose":
                kind = DistributedFileCallbackKind.ServerOpenClose;
                return true;
            case EventPrefix + "distFile.showToast":
                kind = DistributedFileCallbackKind.ShowToast;
                return true;
            case EventPrefix + "distFile.showP2PConflictToast":
                kind = DistributedFileCallbackKind.ShowP2PConflictToast;
                return true;
            case EventPrefix + "norsaFen.showPermissionAuthenticationToast":
                kind = DistributedFileCallbackKind.ShowPermissionAuthenticationToast;
                return true;
            case EventPrefix + "norsaFen.closePermissionAuthenticationToast":
                kind = DistributedFileCallbackKind.ClosePermissionAuthenticationToast;
                return true;
            default:
                // The out value is set only because it must be assigned, so callers have to check
                // the return value instead of kind.
                kind = DistributedFileCallbackKind.ServerOpenClose;
                return false;
        }
    }

    internal static DistributedFileConflictBusinessType ParseConflictBusinessType(int sessionType)
    {
        // Any session type not listed, such as 2 or any of 4 through 7, maps to Other.
        return sessionType switch
        {
            1 => DistributedFileConflictBusinessType.LanviRa,
            3 => DistributedFileConflictBusinessType.CameraShare,
            8 => DistributedFileConflictBusinessType.NetCollab,
            9 => DistributedFileConflictBusinessType.ClipboardSync,
            10 => DistributedFileConflictBusinessType.QuickDraw,
            _ => DistributedFileConflictBusinessType.Other
        };
    }
}
