/*
 * Per-category logger that filters by level, formats the message and hands the text to the shared
 * provider, which does the writing; scopes go onto the provider's store.
 */
using Microsoft.Extensions.Logging;

namespace RenroRix.Logging;

internal sealed class RollingFileLogger : ILogger
{
    private readonly string _categoryName;
    private readonly RollingFileLoggerProvider _provider;
    private readonly LogLevel _minimumLevel;

    public RollingFileLogger(string categoryName, RollingFileLoggerProvider provider, LogLevel minimumLevel)
    {
        _categoryName = categoryName;
        _provider = provider;
        _minimumLevel = minimumLevel;
    }

    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull
    {
        return _provider.BeginScope(state);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // None is never enabled; with minimum Information, Debug is off and Warning is on.
        return logLevel != LogLevel.None && logLevel >= _minimumLevel;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        if (formatter == null)
        {
            throw new ArgumentNullException(nameof(formatter));
        }

        var message = formatter(state, exception);
        // An empty message is dropped unless there is an exception to record.
        if (string.IsNullOrEmpty(message) && exception == null)
        {
            return;
        }

        _provider.Write(logLevel, _categoryName, eventId, message, exception);
    }
}
