using System.Diagnostics;
using RenroRix.Services.SmartShare;
using Xunit;

// One host stand-in at a time: its pipes have fixed names in the test process's TMPDIR.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenroRix.Tests;

[CollectionDefinition("PcHost")]
public sealed class PcHostCollection : ICollectionFixture<PcHostFixture>;

// Starts stubs/PcHost on a copy of stubs/PcHost/state.sample.json and connects SmartShareService to it.
public sealed class PcHostFixture : IAsyncLifetime
{
    private Process? _host;

    public async Task InitializeAsync()
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = testBin.Parent!.Name;
        var root = testBin;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "PcHost")))
        {
            root = root.Parent!;
        }

        var pcHost = Path.Combine(root.FullName, "stubs", "PcHost");
        var state = Path.Combine(TestAppData.NewDir(), "state.json");
        File.Copy(Path.Combine(pcHost, "state.sample.json"), state);
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(pcHost, "bin", configuration, "net10.0", "PcHost.dll"), state },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        _host = Process.Start(start)!;
        _host.ErrorDataReceived += (_, _) => { };
        _host.BeginErrorReadLine();
        var ready = await _host.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("ready", ready);

        SmartShareService.Instance.SetPrivacyAllowed(true);
        await SmartShareService.Instance.ConnectAsync(timeoutSeconds: 10);
    }

    // A control line to the stand-in: `event <method> <json>` or `device <json>`.
    public Task SendAsync(string line) => _host!.StandardInput.WriteLineAsync(line);

    public Task DisposeAsync()
    {
        _host?.Kill(entireProcessTree: true);
        _host?.WaitForExit(5000);
        _host?.Dispose();
        return Task.CompletedTask;
    }
}
