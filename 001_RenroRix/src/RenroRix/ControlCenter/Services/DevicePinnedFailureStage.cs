/*
 * Stage at which pinning a device failed: none, target update, or replacement removal.
 */
namespace RenroRix.ControlCenter.Services;

internal enum DevicePinnedFailureStage
{
    None,
    TargetUpdate,
    ReplacementRemoval
}
