/*
 * Reasons a packaged app launch can fail, with None meaning success.
 */
using System.Windows;

namespace RenroRix.ControlCenter.Services;

internal enum PackagedAppLaunchFailure
{
    None,
    NotInstalled,
    ManifestUnavailable,
    ActivationFailed,
    NativeApiFailed,
    DeploymentUnavailable
}
