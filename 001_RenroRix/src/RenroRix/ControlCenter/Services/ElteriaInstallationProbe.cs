/*
 * Install states: not installed, legacy Elteria, or SuperElteria.
 */
using Microsoft.Win32;

namespace RenroRix.ControlCenter.Services;

public enum ElteriaInstallationState
{
    NotInstalled,
    LegacyElteria,
    SuperElteria
}
