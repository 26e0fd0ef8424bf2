/*
 * Classifies task error codes: 301 and 302 count as busy, any other code as failed.
 */
namespace RenroRix.Services.SmartShare;

internal static class LanviRaTaskFailurePolicy
{
    internal static LanviRaTaskFailureKind Classify(int error)
    {
        return error is 301 or 302
            ? LanviRaTaskFailureKind.Busy
            : LanviRaTaskFailureKind.Failed;
    }
}
