/*
 * Builds the process's logging stack. It picks a per-process log folder under
 * CommonApplicationData, adding an _admin suffix when elevated so elevated and normal runs write
 * separately. It then makes a rolling file provider the factory's only provider and wraps both in
 * AppLogging.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Security.Principal;

namespace RenroRix.Logging;

public static class LoggingBootstrap
{
    public static AppLogging Create(string processName, LogLevel minimumLevel = LogLevel.Debug)
    {
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MI", "PCManager", "logs", processName);

        if (IsRunningAsAdmin())
        {
            // For example, process Foo running with admin rights logs to ...\logs\Foo_admin.
            logDirectory += "_admin";
            System.Diagnostics.Trace.WriteLine($"[{processName}] running as admin, using log directory: {logDirectory}");
        }

        var fileProvider = new RollingFileLoggerProvider(new RollingFileLoggerOptions
        {
            ProcessName = processName,
            LogDirectory = logDirectory,
            MinimumLevel = minimumLevel,
            MaxFileSizeBytes = 10 * 1024 * 1024,
            RetentionDays = 14,
            MaxRetainedFiles = 14,
            WriteToDiagnostics = true
        });

        var loggerFactory = LoggerFactory.Create(builder =>
        {
            // Ensures the file provider is the only output.
            builder.ClearProviders();
            builder.SetMinimumLevel(minimumLevel);
            builder.AddProvider(fileProvider);
        });

        return new AppLogging(loggerFactory, fileProvider);
    }

    private static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
