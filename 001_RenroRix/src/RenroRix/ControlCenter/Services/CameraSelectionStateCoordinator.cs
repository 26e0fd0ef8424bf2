/*
 * Resets a camera model and its paired camera-ball model to disconnected, clearing status text and
 * returning each one's camera-synthesis sub-work state to Normal.
 */
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Applies disconnected departure state across paired device models.
/// </summary>
internal static class CameraSelectionStateCoordinator
{
    /// <summary>
    /// Either argument may be null; each non-null model is reset on its own, so a missing partner
    /// leaves the other model's reset intact.
    /// </summary>
    internal static void ApplyDisconnected(
        DeviceCameraModel? camera,
        DeviceCameraModel? cameraBall)
    {
        if (camera is not null)
        {
            camera.ConnectState = DeviceConnectState.Disconnected;
            camera.StatusText = string.Empty;
            camera.CurDeviceSynergyStage.SetSubWorkState(
                DeviceSynergyState.CameraSynthesis,
                DeviceSubWorkState.Normal);
        }

        if (cameraBall is not null)
        {
            // Only the ball model has its combined flag cleared; the camera model has none set
            // here.
            cameraBall.IsCombined = false;
            cameraBall.ConnectState = DeviceConnectState.Disconnected;
            cameraBall.StatusText = string.Empty;
            cameraBall.CurDeviceSynergyStage.SetSubWorkState(
                DeviceSynergyState.CameraSynthesis,
                DeviceSubWorkState.Normal);
        }
    }
}
