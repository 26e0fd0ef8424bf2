/*
 * Bundles the logger factory with its rolling file provider so callers can push buffered file
 * output to disk on demand. Disposing flushes with a two-second limit, then disposes the factory;
 * repeat calls do nothing.
 */
using Microsoft.Extensions.Logging;

namespace RenroRix.Logging;

public sealed class AppLogging : IDisposable
{
    private readonly RollingFileLoggerProvider _fileProvider;
    private bool _disposed;

    internal AppLogging(ILoggerFactory loggerFactory, RollingFileLoggerProvider fileProvider)
    {
        LoggerFactory = loggerFactory;
        _fileProvider = fileProvider;
    }

    public ILoggerFactory LoggerFactory { get; }

    public void Flush(TimeSpan? timeout = null)
    {
        _fileProvider.Flush(timeout);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        Flush(TimeSpan.FromSeconds(2));
        LoggerFactory.Dispose();
    }
}
