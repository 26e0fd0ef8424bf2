using System.Diagnostics;
using System.IO.Pipes;
using RenroRix.Interop;

namespace RenroRix.Services;

/// <summary>
/// Lets a host that is about to show a window of its own take the foreground: the process behind a host pipe
/// (found as the pipe's server, as SingleInstanceManager does for the first instance) or the app store by name.
/// </summary>
internal static class ForegroundWindowPermissionService
{
    private const int PipeConnectTimeoutMilliseconds = 200;

    public static void AllowBratelixHostSetForegroundWindow() => AllowPipeServer("mi_pc_business_thrift");

    public static void AllowLansaRaHostSetForegroundWindow() => AllowPipeServer("xpm2_lansara_host_thrift_v1");

    public static void AllowRemoteControlSetForegroundWindow() => AllowPipeServer("mi_pc_remotecontrol_thrift");

    public static void AllowMiAppStoreSetForegroundWindow()
    {
        foreach (var process in Process.GetProcessesByName("MiAppStore"))
        {
            using (process)
            {
                Allow("MiAppStore", (uint)process.Id);
            }
        }
    }

    private static void AllowPipeServer(string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            client.Connect(PipeConnectTimeoutMilliseconds);
            if (!NativeMethods.GetNamedPipeServerProcessId(client.SafePipeHandle, out var processId))
            {
                AppLog.Warn($"Foreground permission skipped: server of {pipeName} unavailable");
                return;
            }

            Allow(pipeName, processId);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or EntryPointNotFoundException or DllNotFoundException)
        {
            AppLog.Warn($"Foreground permission skipped: pipe={pipeName}, error={AppLog.MaskMessage(ex.Message)}");
        }
    }

    private static void Allow(string target, uint processId)
    {
        var granted = NativeMethods.AllowSetForegroundWindow(processId);
        AppLog.Info($"Foreground permission: target={target}, processId={processId}, granted={granted}");
    }
}
