using System.Security;
using Microsoft.Win32;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Reads the Elteria installation from its registry entry (install folder, version) and its executable on disk.
/// </summary>
public sealed class ElteriaInstallationService
{
    internal const string ExecutableName = "Elteria.exe";
    private const string RegistryPath = @"SOFTWARE\Bratelix\Elteria";
    private static readonly AppLogger Log = AppLog.For<ElteriaInstallationService>();

    public ElteriaInstallationState GetInstallationState() => GetSnapshot().State;

    public bool IsSuperElteriaInstalled() => GetInstallationState() == ElteriaInstallationState.SuperElteria;

    internal ElteriaInstallationSnapshot GetSnapshot()
    {
        string? installPath = null;
        string? versionText = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, writable: false);
            installPath = key?.GetValue("InstallPath") as string;
            versionText = key?.GetValue("Version") as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            Log.Warn("Elteria registry read failed: " + AppLog.MaskMessage(ex.Message));
        }

        var executableExists = !string.IsNullOrWhiteSpace(installPath) && File.Exists(Path.Combine(installPath, ExecutableName));
        var state = ElteriaInstallationStateResolver.Resolve(versionText, installPath, executableExists);
        return new ElteriaInstallationSnapshot(state, state == ElteriaInstallationState.NotInstalled ? null : installPath);
    }
}
