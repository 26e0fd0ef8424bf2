using System.ComponentModel;
using System.Diagnostics;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Starts the apps behind the Control Center's quick actions: Elteria (and its AI search) from its installation,
/// the Windows Sound Recorder as the newest installed package.
/// </summary>
internal sealed class ExternalAppLauncher
{
    private const string SoundRecorderPackageFamily = "Microsoft.WindowsSoundRecorder_8wekyb3d8bbwe";
    private const string SoundRecorderApplicationId = "App";
    private const string AISearchArgument = "--aisearch";
    private static readonly AppLogger Log = AppLog.For<ExternalAppLauncher>();
    private readonly PackagedAppLauncher _packagedAppLauncher = new();
    private readonly ElteriaInstallationService _elteriaInstallationService = new();

    public Task<bool> OpenBratelixAISearchAsync() => Task.Run(() => StartElteria(AISearchArgument));

    public Task<bool> OpenElteriaAsync() => Task.Run(() => StartElteria(null));

    public Task<bool> OpenWindowsSoundRecorderAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                var result = _packagedAppLauncher.Launch(SoundRecorderPackageFamily, SoundRecorderApplicationId);
                Log.Info($"OpenWindowsSoundRecorder: success={result.Success}, failure={result.Failure}, " +
                         $"nativeError={result.NativeError}");
                return result.Success;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                Log.Warn("OpenWindowsSoundRecorder: package API unavailable: " + ex.GetType().Name);
                return false;
            }
        });
    }

    private bool StartElteria(string? arguments)
    {
        var snapshot = _elteriaInstallationService.GetSnapshot();
        if (snapshot.State == ElteriaInstallationState.NotInstalled || snapshot.InstallPath is null)
        {
            Log.Warn("StartElteria: Elteria is not installed");
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(snapshot.InstallPath, ElteriaInstallationService.ExecutableName),
                Arguments = arguments ?? string.Empty,
                WorkingDirectory = snapshot.InstallPath,
                UseShellExecute = true,
            });
            Log.Info($"StartElteria: state={snapshot.State}, arguments={arguments ?? "<none>"}");
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            Log.Warn("StartElteria failed: " + AppLog.MaskMessage(ex.Message));
            return false;
        }
    }
}
