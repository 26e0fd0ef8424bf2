/*
 * Why setting a performance mode failed, with None meaning no failure.
 */
namespace RenroRix.ControlCenter.Services;

public enum PerformanceModeSetFailure
{
    None,
    ServiceUnavailable,
    DecepticonUnavailable,
    SetRejected,
    VerificationFailed
}
