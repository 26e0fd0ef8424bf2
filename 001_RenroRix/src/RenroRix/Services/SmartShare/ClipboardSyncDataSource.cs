/*
 * Source device kinds for clipboard sync data: PC, phone, pad and TV, numbered 0 to 3.
 */
namespace RenroRix.Services.SmartShare;

public enum ClipboardSyncDataSource
{
    Pc = 0,
    Phone = 1,
    Pad = 2,
    Tv = 3
}
