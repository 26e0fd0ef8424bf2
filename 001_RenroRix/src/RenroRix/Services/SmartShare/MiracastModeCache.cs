
/*
 * Finds the first device slot whose ID hash matches the given device ID, either case-insensitively
 * or through the supplied equivalence check, and records the requested projection mode in that
 * slot. The slot data stays with the caller and is reached only through index-based delegates, and
 * only Extend, Clone and Window are ever stored.
 */
namespace RenroRix.Services.SmartShare;

/// <summary>
/// 缓存 ChangeProjectionMode 指令期望模式；精确 ID 不一致时支持已注册等价 ID。
/// </summary>
internal static class MiracastModeCache
{
    internal static bool TryRemember(
        int deviceCount,
        Func<int, string> getIdHash,
        Func<string, string, bool> isEquivalent,
        Func<int, bool> getHasSnapshot,
        Func<int, MiracastProjectionMode> getLastMode,
        Action<int, MiracastProjectionMode> updateMode,
        string deviceId,
        MiracastProjectionMode mode)
    {
        // Blank IDs and any mode outside the three storable ones are rejected before the scan.
        if (string.IsNullOrWhiteSpace(deviceId)
            || mode is not (MiracastProjectionMode.Extend
                or MiracastProjectionMode.Clone
                or MiracastProjectionMode.Window))
        {
            return false;
        }

        var matchedIndex = -1;
        for (var index = 0; index < deviceCount; index++)
        {
            if (string.Equals(getIdHash(index), deviceId, StringComparison.OrdinalIgnoreCase)
                || isEquivalent(getIdHash(index), deviceId))
            {
                matchedIndex = index;
                break;
            }
        }

        if (matchedIndex < 0)
        {
            return false;
        }

        // When the slot already holds a snapshot with the same mode, this returns true without
        // calling updateMode, so a repeated request causes no write.
        if (getHasSnapshot(matchedIndex) && getLastMode(matchedIndex) == mode)
        {
            return true;
        }

        updateMode(matchedIndex, mode);
        return true;
    }
}
