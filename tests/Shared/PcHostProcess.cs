using System.Diagnostics;

namespace Tests.Shared;

// Runs stubs/PcHost (built beside the tests) on its sample state in this process's TMPDIR, where .NET puts named pipes.
public sealed class PcHostProcess : IDisposable
{
    private readonly Process _host;

    private PcHostProcess(Process host)
    {
        _host = host;
    }

    public static async Task<PcHostProcess> StartAsync()
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = testBin;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "PcHost")))
        {
            root = root.Parent!;
        }

        var pcHost = Path.Combine(root.FullName, "stubs", "PcHost");
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(pcHost, "bin", testBin.Parent!.Name, "net10.0", "PcHost.dll"), Path.Combine(pcHost, "state.sample.json") },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["TMPDIR"] = Path.GetTempPath();
        var process = Process.Start(start)!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        var host = new PcHostProcess(process);
        if (await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)) != "ready")
        {
            host.Dispose();
            throw new InvalidOperationException("PcHost did not start");
        }

        return host;
    }

    // A control line on the host's stdin: `event <method> <params-json>`, `device <device-json>`, `business …`.
    public void Control(string line) => _host.StandardInput.WriteLine(line);

    public void Dispose()
    {
        _host.Kill(entireProcessTree: true);
        _host.WaitForExit(5000);
        _host.Dispose();
    }
}
