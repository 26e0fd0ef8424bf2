/*
 * Reads and sets the performance mode and reports mode and AC power changes through events. Every
 * getter returns a nullable value, so callers must handle null. SetModeAsync returns a result
 * object instead of a bool.
 */
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

public interface IPerformanceModeService
{
    event Action<PerformanceModeValue>? ModeChanged;
    event Action<bool>? AcPowerChanged;

    Task<PerformanceModeValue?> GetCurrentModeAsync(CancellationToken cancellationToken = default);
    Task<bool?> GetModernModesSupportAsync(CancellationToken cancellationToken = default);
    Task<bool?> GetRatedPowerAdapterAsync(CancellationToken cancellationToken = default);
    Task<bool?> GetFirstPowerSaveAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The result pairs with PerformanceModeSetFailure, which names the stage that failed: service
    /// unavailable, rejected, or failed verification.
    /// </summary>
    Task<PerformanceModeSetResult> SetModeAsync(PerformanceModeValue mode, CancellationToken cancellationToken = default);
}
