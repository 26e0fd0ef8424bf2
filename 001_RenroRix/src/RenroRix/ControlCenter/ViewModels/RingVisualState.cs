/*
 * Ring visual phases: idle, starting, active, and stopping.
 */
namespace RenroRix.ControlCenter.ViewModels;

internal enum RingVisualState
{
    Idle,
    Starting,
    Active,
    Stopping
}
