using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Encapsulates the state ownership rule for the camera selection dialog.
/// </summary>
internal static class CameraSelectionStateTransition
{
    /// <summary>
    /// Returns a value indicating whether the current selection workflow is occupying the state.
    /// </summary>
    /// <param name="currentState">The state currently published by the camera view model.</param>
    /// <returns><see langword="true"/> for <see cref="DeviceSubWorkState.Opening"/>
    /// or <see cref="DeviceSubWorkState.Opened"/>; otherwise, <see langword="false"/>.</returns>
    internal static bool IsSelectionActive(DeviceSubWorkState currentState)
    {
        // Only Opening and Opened count; every other state leaves the selection inactive.
        return currentState is DeviceSubWorkState.Opening or DeviceSubWorkState.Opened;
    }

    /// <summary>
    /// Returns a value indicating whether a native host snapshot may overwrite the current state.
    /// </summary>
    /// <param name="currentState">The state currently published by the camera view model.</param>
    /// <param name="isCombined">The native host-reported combined status.</param>
    /// <returns><see langword="true"/> when the update may be applied; otherwise, <see langword="false"/>.</returns>
    internal static bool CanApplyHostUpdate(DeviceSubWorkState currentState, bool isCombined)
    {
        // A non-combined snapshot always applies. A combined one applies only while selection is
        // Opening or Opened and is ignored otherwise.
        return !isCombined || IsSelectionActive(currentState);
    }
}
