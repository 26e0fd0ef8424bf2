using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using RenroRix.Settings;

namespace RenroRix.Services;

/// <summary>
/// The privacy agreement of MiService (installed beside the PC manager): its own authorization window, whose
/// answer lands in the privacy registry under MiService's app id.
/// </summary>
internal sealed class MiServicePrivacyService : IMiServicePrivacyService
{
    private const int MiServiceAppId = 2;
    private const string InstallKeyPath = @"SOFTWARE\MI\MiService";
    private const string InstallPathValueName = "InstallPath";
    private readonly IPrivacyRegistry _registry;
    private readonly Func<string?> _installDirectoryResolver;
    private readonly Func<string, bool> _fileExists;
    private readonly Func<ProcessStartInfo, Process?> _startProcess;
    private readonly string _executableName;
    private readonly string _arguments;
    private readonly TimeSpan _authorizationTimeout;
    private readonly ILogger _logger;
    private readonly Func<string?, string> _maskPath;
    private readonly Func<string?, string> _maskMessage;

    public MiServicePrivacyService(
        IPrivacyRegistry? registry,
        Func<string?>? installDirectoryResolver,
        Func<string, bool>? fileExists,
        Func<ProcessStartInfo, Process?>? startProcess,
        string? executableName,
        string? arguments,
        TimeSpan? authorizationTimeout,
        ILogger logger,
        Func<string?, string> maskPath,
        Func<string?, string> maskMessage)
    {
        _registry = registry ?? new CurrentUserPrivacyRegistry();
        _installDirectoryResolver = installDirectoryResolver ?? ReadInstallDirectory;
        _fileExists = fileExists ?? File.Exists;
        _startProcess = startProcess ?? Process.Start;
        _executableName = executableName ?? "MiServicePrivacy.exe";
        _arguments = arguments ?? "--privacy";
        _authorizationTimeout = authorizationTimeout ?? TimeSpan.FromMinutes(10);
        _logger = logger;
        _maskPath = maskPath;
        _maskMessage = maskMessage;
    }

    public bool IsAccepted()
    {
        try
        {
            var record = _registry.ReadByAppId(MiServiceAppId);
            return !string.IsNullOrEmpty(record?.AcceptPrivacyVersion)
                && (string.IsNullOrEmpty(record.LatestPrivacyVersion) || record.LatestPrivacyVersion == record.AcceptPrivacyVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("MiService privacy state unavailable: {Message}", _maskMessage(ex.Message));
            return false;
        }
    }

    /// <summary>Shows MiService's authorization window and answers whether it was accepted once it closes.</summary>
    public async Task<bool> ShowAuthorizationAsync(CancellationToken cancellationToken = default)
    {
        var directory = _installDirectoryResolver() ?? throw new InvalidOperationException("MiService is not installed");
        var executable = Path.Combine(directory, _executableName);
        if (!_fileExists(executable))
        {
            throw new FileNotFoundException("MiService privacy program not found", executable);
        }

        using var process = _startProcess(new ProcessStartInfo(executable, _arguments) { UseShellExecute = false })
            ?? throw new InvalidOperationException("MiService privacy program did not start");
        _logger.LogInformation("MiService privacy window started: {Path}", _maskPath(executable));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(_authorizationTimeout);
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
            }

            throw;
        }

        return IsAccepted();
    }

    private static string? ReadInstallDirectory()
    {
        using var key = Registry.LocalMachine.OpenSubKey(InstallKeyPath);
        return key?.GetValue(InstallPathValueName) as string;
    }
}
