/*
 * Decides whether a device may be pinned; a TV is never pinnable, whatever the cluster type or
 * flag passed in.
 */
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

internal static class DeviceCenterPinPolicy
{
    /// <summary>
    /// Pinning is allowed only when the list is not clustered.
    /// </summary>
    internal static bool CanPin(DeviceListClusterType clusterType, DeviceType deviceType)
    {
        return clusterType == DeviceListClusterType.None
            && deviceType != DeviceType.TV;
    }

    /// <summary>
    /// The caller supplies the permission flag directly instead of a cluster type.
    /// </summary>
    internal static bool CanPin(bool allowPinning, DeviceType deviceType)
    {
        return allowPinning && deviceType != DeviceType.TV;
    }
}
