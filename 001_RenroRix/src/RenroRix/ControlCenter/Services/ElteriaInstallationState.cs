#nullable enable
using System;

namespace RenroRix.ControlCenter.Services;

public enum ElteriaInstallationState
{
    /// <summary>
    /// No supported elteria installation was found.
    /// </summary>
    NotInstalled,

    /// <summary>
    /// An older elteria installation was found.
    /// </summary>
    LegacyElteria,

    /// <summary>
    /// A supported elteria 3.0 installation was found.
    /// </summary>
    SuperElteria
}

public sealed record ElteriaInstallationSnapshot(
    ElteriaInstallationState State,
    string? InstallPath
);

public static class ElteriaInstallationStateResolver
{
    private static readonly Version SuperElteriaMinimumVersion = new(3, 0);

    public static ElteriaInstallationState Resolve(
        string? versionText,
        string? installPath,
        bool executableExists
    )
    {
        if (!executableExists || string.IsNullOrWhiteSpace(installPath))
        {
            return ElteriaInstallationState.NotInstalled;
        }

        if (!Version.TryParse(versionText, out Version? version))
        {
            return ElteriaInstallationState.NotInstalled;
        }

        return version >= SuperElteriaMinimumVersion
            ? ElteriaInstallationState.SuperElteria
            : ElteriaInstallationState.LegacyElteria;
    }
}
