using System.Diagnostics;
using System.IO.Pipes;

namespace RenroRix.ControlCenter.Services;

public sealed record SubtitleTranscriptionResult(bool Success, string? Error = null);

/// <summary>
/// Starts and stops the live-subtitle program (part 007) that ships beside the main program: it is running while a
/// <c>SubtitleTranscription</c> process runs, and it closes when the line <c>Exit</c> reaches its local pipe.
/// </summary>
public sealed class SubtitleTranscriptionService : IDisposable
{
    private const string ProcessName = "SubtitleTranscription";
    private const string ExecutableName = "SubtitleTranscription.exe";
    private const string PipeName = "SubtitleTranscriptionLocalServer";
    private const string ExitCommand = "Exit";
    private const int PipeConnectTimeoutMilliseconds = 2000;
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(5);
    private static readonly AppLogger Log = AppLog.For<SubtitleTranscriptionService>();
    private readonly object _sync = new();
    private Process? _watchedProcess;
    private bool _isRunning;
    private bool _disposed;

    public event Action<bool>? RunningStateChanged;

    private static string ExecutablePath => Path.Combine(AppContext.BaseDirectory, ExecutableName);

    public bool IsProcessRunning()
    {
        var processes = Process.GetProcessesByName(ProcessName);
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    /// <summary>Reads the process state again, raising <see cref="RunningStateChanged"/> when it differs.</summary>
    public bool RefreshRunningState()
    {
        var running = IsProcessRunning();
        if (running)
        {
            WatchRunningProcess();
        }

        SetRunning(running);
        return running;
    }

    public async Task<SubtitleTranscriptionResult> StartAsync()
    {
        if (IsProcessRunning())
        {
            return new(true);
        }

        if (!File.Exists(ExecutablePath))
        {
            Log.Warn($"SubtitleTranscription start failed: {ExecutableName} not found");
            return new(false, ExecutableName + " not found");
        }

        try
        {
            var process = Process.Start(new ProcessStartInfo(ExecutablePath)
            {
                WorkingDirectory = Path.GetDirectoryName(ExecutablePath) ?? AppContext.BaseDirectory,
                UseShellExecute = false
            });
            if (process is null)
            {
                return new(false, "process not started");
            }

            Watch(process);
            await Task.Yield();
            Log.Info($"SubtitleTranscription started: pid={process.Id}");
            SetRunning(!process.HasExited);
            return new(!process.HasExited, process.HasExited ? "process exited at start" : null);
        }
        catch (Exception ex)
        {
            Log.Warn($"SubtitleTranscription start failed: {AppLog.MaskMessage(ex.Message)}");
            return new(false, ex.Message);
        }
    }

    public async Task<SubtitleTranscriptionResult> StopAsync()
    {
        var processes = Process.GetProcessesByName(ProcessName);
        try
        {
            if (processes.Length == 0)
            {
                SetRunning(false);
                return new(true);
            }

            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                await pipe.ConnectAsync(PipeConnectTimeoutMilliseconds).ConfigureAwait(false);
                using var writer = new StreamWriter(pipe);
                await writer.WriteLineAsync(ExitCommand).ConfigureAwait(false);
                await writer.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                Log.Warn($"SubtitleTranscription exit request failed: {AppLog.MaskMessage(ex.Message)}");
            }

            foreach (var process in processes)
            {
                using var exitWait = new CancellationTokenSource(ExitTimeout);
                try
                {
                    await process.WaitForExitAsync(exitWait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    Log.Warn($"SubtitleTranscription did not exit in time, killing pid={process.Id}");
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync().ConfigureAwait(false);
                }
            }

            SetRunning(false);
            return new(true);
        }
        catch (Exception ex)
        {
            Log.Warn($"SubtitleTranscription stop failed: {AppLog.MaskMessage(ex.Message)}");
            return new(false, ex.Message);
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            Unwatch();
        }
    }

    private void WatchRunningProcess()
    {
        lock (_sync)
        {
            if (_watchedProcess is not null)
            {
                return;
            }
        }

        var processes = Process.GetProcessesByName(ProcessName);
        for (var i = 1; i < processes.Length; i++)
        {
            processes[i].Dispose();
        }

        if (processes.Length > 0)
        {
            Watch(processes[0]);
        }
    }

    private void Watch(Process process)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                process.Dispose();
                return;
            }

            Unwatch();
            _watchedProcess = process;
            process.EnableRaisingEvents = true;
            process.Exited += OnProcessExited;
        }
    }

    private void Unwatch()
    {
        if (_watchedProcess is { } process)
        {
            process.Exited -= OnProcessExited;
            process.Dispose();
            _watchedProcess = null;
        }
    }

    private void OnProcessExited(object? sender, EventArgs e)
    {
        lock (_sync)
        {
            if (!ReferenceEquals(sender, _watchedProcess))
            {
                return;
            }

            Unwatch();
        }

        SetRunning(IsProcessRunning());
    }

    private void SetRunning(bool running)
    {
        lock (_sync)
        {
            if (_disposed || _isRunning == running)
            {
                return;
            }

            _isRunning = running;
        }

        Log.Info($"SubtitleTranscription running={running}");
        RunningStateChanged?.Invoke(running);
    }
}
