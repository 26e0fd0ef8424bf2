using System.IO;
using Microsoft.Extensions.Logging;
using RenroRix.Logging;
using Xunit;

namespace RenroRix.Logging.Tests;

public class LoggingTests
{
    [Fact]
    public void Log_IsWritten_AndRollsAtSizeLimit()
    {
        var dir = Path.Combine(Path.GetTempPath(), "renrorix-log-" + Guid.NewGuid().ToString("N"));
        try
        {
            var provider = new RollingFileLoggerProvider(new RollingFileLoggerOptions
            {
                ProcessName = "test",
                LogDirectory = dir,
                MaxFileSizeBytes = 300,
                WriteToDiagnostics = false
            });
            using (var factory = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Debug).AddProvider(provider)))
            {
                var logger = factory.CreateLogger("Cat");
                logger.LogDebug("hidden {N}", 0);
                for (var i = 1; i <= 4; i++)
                {
                    logger.LogInformation("line {N} {Pad}", i, new string('x', 60));
                }
            }

            var files = Directory.GetFiles(dir, "*.log");
            Assert.True(files.Length >= 2, "expected the log to roll");
            Assert.All(files, f => Assert.True(new FileInfo(f).Length <= 300));
            var text = string.Concat(files.Select(File.ReadAllText));
            Assert.Contains("INFO Cat - line 1", text);
            Assert.Contains("INFO Cat - line 4", text);
            Assert.Contains("DEBUG Cat - hidden 0", text);
            Assert.Contains(files, f => f.EndsWith($"{DateTime.Now:yyyyMMdd}_001.log", StringComparison.Ordinal));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Log_BelowMinimumLevel_IsNotWritten()
    {
        var dir = Path.Combine(Path.GetTempPath(), "renrorix-log-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var provider = new RollingFileLoggerProvider(new RollingFileLoggerOptions
            {
                LogDirectory = dir,
                MinimumLevel = LogLevel.Warning,
                WriteToDiagnostics = false
            }))
            {
                var logger = provider.CreateLogger("Cat");
                logger.LogInformation("quiet");
                logger.LogError("loud");
            }

            var text = string.Concat(Directory.GetFiles(dir, "*.log").Select(File.ReadAllText));
            Assert.Contains("ERROR Cat - loud", text);
            Assert.DoesNotContain("quiet", text);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
