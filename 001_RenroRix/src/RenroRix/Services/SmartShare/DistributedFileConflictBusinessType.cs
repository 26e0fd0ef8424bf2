/*
 * Businesses a distributed-file conflict can involve; Other is 0 and therefore the default.
 */
namespace RenroRix.Services.SmartShare;

public enum DistributedFileConflictBusinessType
{
    Other = 0,
    LanviRa = 1,
    CameraShare = 2,
    NetCollab = 3,
    ClipboardSync = 4,
    QuickDraw = 5
}
