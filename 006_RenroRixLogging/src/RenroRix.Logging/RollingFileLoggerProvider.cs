/*
 * Writes formatted lines from every logger it creates to one file per local date, yyyyMMdd.log,
 * under a lock that also guards the open writer. When a write would exceed the size limit, the
 * file is renamed to yyyyMMdd_NNN.log and a fresh base file is started. Each time a file is
 * opened, logs past the age or count limits are deleted and the new file gets a read rule for the
 * built-in Users group. Write failures go to Trace and are never thrown to callers.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Extensions.Logging;

namespace RenroRix.Logging;

/// <summary>
/// Init-only settings; the size, retention and file-count defaults equal the values
/// LoggingBootstrap sets.
/// </summary>
public sealed class RollingFileLoggerOptions
{
    public string ProcessName { get; init; } = "Application";

    public string LogDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MI", "PCManager", "logs", "Application");

    public LogLevel MinimumLevel { get; init; } = LogLevel.Debug;

    public long MaxFileSizeBytes { get; init; } = 10 * 1024 * 1024;

    public int RetentionDays { get; init; } = 14;

    public int MaxRetainedFiles { get; init; } = 14;

    public bool WriteToDiagnostics { get; init; } = true;
}

public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    private readonly RollingFileLoggerOptions _options;
    /// <summary>
    /// Shared by all loggers from this provider; scopes flow with the async context, so each call
    /// chain sees its own stack.
    /// </summary>
    private readonly IExternalScopeProvider _scopeProvider = new LoggerExternalScopeProvider();
    private readonly object _gate = new();

    private bool _disposed;
    private StreamWriter? _writer;
    /// <summary>
    /// _currentDate and _currentFilePath describe the file _writer has open and drive the roll
    /// decision in EnsureWriter.
    /// </summary>
    private DateTime _currentDate;
    private string? _currentFilePath;
    private bool _directoryAclInitialized;

    public RollingFileLoggerProvider(RollingFileLoggerOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new RollingFileLogger(categoryName, this, _options.MinimumLevel);
    }

    internal IDisposable? BeginScope<TState>(TState state)
        where TState : notnull
    {
        return _scopeProvider.Push(state);
    }

    internal void Write(LogLevel logLevel, string categoryName, EventId eventId, string message, Exception? exception)
    {
        if (_disposed || logLevel < _options.MinimumLevel || logLevel == LogLevel.None)
        {
            return;
        }

        var scopePart = GetScopePart();
        var line = FormatLine(logLevel, categoryName, eventId, scopePart, message, exception);

        if (_options.WriteToDiagnostics)
        {
            // Sent to Trace before the lock, so listeners get the line even if the file write
            // fails.
            Trace.WriteLine(line);
        }

        try
        {
            // Serialises opening, rolling and writing across all threads and loggers of this
            // provider.
            lock (_gate)
            {
                EnsureWriter(line);
                _writer?.WriteLine(line);
                _writer?.Flush();
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[{_options.ProcessName}] log write failed: {ex}");
        }
    }

    /// <summary>
    /// 把 StreamWriter 缓冲区里的内容立刻写到磁盘。在崩溃处理、Dispose 之类需要
    /// 确保日志已落盘的场景调用。timeout 当前未使用。
    /// </summary>
    public void Flush(TimeSpan? timeout = null)
    {
        if (_disposed)
        {
            return;
        }

        lock (_gate)
        {
            _writer?.Flush();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before taking the lock, so Write and Flush calls that check it afterwards return
        // early.
        _disposed = true;

        lock (_gate)
        {
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }
    }

    /// <summary>
    /// A date roll happens when there is no writer yet, the local date changed or the path differs;
    /// the same-day file is then reopened for append with no size check. A size roll happens when
    /// the current length plus the line's UTF-8 bytes and newline exceeds the limit, e.g.
    /// 10,485,700 + 100 &gt; 10,485,760, so the base file is renamed and restarted.
    /// </summary>
    private void EnsureWriter(string nextLine)
    {
        var now = DateTime.Now.Date;
        EnsureLogDirectory();
        var baseFilePath = Path.Combine(_options.LogDirectory, $"{now:yyyyMMdd}.log");

        var nextByteCount = Encoding.UTF8.GetByteCount(nextLine + Environment.NewLine);
        var shouldRollByDate = _writer == null || _currentDate != now || !string.Equals(_currentFilePath, baseFilePath, StringComparison.OrdinalIgnoreCase);
        var shouldRollBySize = !shouldRollByDate && _currentFilePath != null && File.Exists(_currentFilePath) && (new FileInfo(_currentFilePath).Length + nextByteCount > _options.MaxFileSizeBytes);

        if (shouldRollByDate || shouldRollBySize)
        {
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;

            if (shouldRollBySize && File.Exists(baseFilePath))
            {
                RotateCurrentFile(baseFilePath, now);
            }

            _currentDate = now;
            _currentFilePath = baseFilePath;

            var newFile = new FileStream(baseFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(newFile, new UTF8Encoding(false))
            {
                AutoFlush = true
            };

            TryGrantUsersModify(baseFilePath, isDirectory: false);

            // Cleanup runs only when a file is opened, not on every write.
            CleanupOldLogs();
        }
    }

    private void EnsureLogDirectory()
    {
        // Runs before every roll check, so a folder deleted at runtime is recreated; the folder's
        // access rule is tried only once per instance.
        Directory.CreateDirectory(_options.LogDirectory);

        if (_directoryAclInitialized)
        {
            return;
        }

        _directoryAclInitialized = true;
        TryGrantUsersModify(_options.LogDirectory, isDirectory: true);
    }

    /// <summary>
    /// Moves the base file to the first free index from 001 to 999, e.g. with _001 and _002 present
    /// it becomes yyyyMMdd_003.log; if all 999 exist, the base file is deleted instead.
    /// </summary>
    private void RotateCurrentFile(string baseFilePath, DateTime date)
    {
        for (var index = 1; index <= 999; index++)
        {
            var rotatedPath = Path.Combine(_options.LogDirectory, $"{date:yyyyMMdd}_{index:000}.log");
            if (!File.Exists(rotatedPath))
            {
                File.Move(baseFilePath, rotatedPath);
                return;
            }
        }

        File.Delete(baseFilePath);
    }

    private void CleanupOldLogs()
    {
        try
        {
            var directory = new DirectoryInfo(_options.LogDirectory);
            if (!directory.Exists)
            {
                return;
            }

            var logFiles = directory.GetFiles("*.log")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToList();

            // A retention below 1 counts as 1 day, and age is judged by last write time, e.g. with
            // 14, a file last written 15 days ago is deleted.
            var expireBefore = DateTime.UtcNow.AddDays(-Math.Max(1, _options.RetentionDays));
            foreach (var file in logFiles.Where(file => file.LastWriteTimeUtc < expireBefore))
            {
                TryDelete(file);
            }

            // A cap of 0 or less disables count trimming; otherwise, with 20 remaining files and a
            // cap of 14, the 6 oldest are deleted.
            if (_options.MaxRetainedFiles > 0)
            {
                foreach (var file in logFiles
                    .Where(file => file.Exists)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Skip(_options.MaxRetainedFiles))
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[{_options.ProcessName}] log cleanup failed: {ex}");
        }
    }

    private static void TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Joins active scopes into " [outer =&gt; inner]", skipping blank ones; with no scopes it
    /// returns an empty string, so the line has no brackets.
    /// </summary>
    private string GetScopePart()
    {
        var parts = new List<string>();
        _scopeProvider.ForEachScope((scope, list) =>
        {
            var text = scope?.ToString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                list.Add(text);
            }
        }, parts);

        return parts.Count == 0 ? string.Empty : $" [{string.Join(" => ", parts)}]";
    }

    /// <summary>
    /// Adds an Allow Read rule for the built-in Users group; on a folder, subfolders and files
    /// inherit it. Missing paths are skipped, and any failure goes only to Trace.
    /// </summary>
    private void TryGrantUsersModify(string path, bool isDirectory)
    {
        try
        {
            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            if (isDirectory)
            {
                var directoryInfo = new DirectoryInfo(path);
                if (!directoryInfo.Exists)
                {
                    return;
                }

                var dirSecurity = directoryInfo.GetAccessControl();
                dirSecurity.AddAccessRule(new FileSystemAccessRule(
                    usersSid,
                    FileSystemRights.Read,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                directoryInfo.SetAccessControl(dirSecurity);
            }
            else
            {
                var fileInfo = new FileInfo(path);
                if (!fileInfo.Exists)
                {
                    return;
                }

                var fileSecurity = fileInfo.GetAccessControl();
                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    usersSid,
                    FileSystemRights.Read,
                    AccessControlType.Allow));
                fileInfo.SetAccessControl(fileSecurity);
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[{_options.ProcessName}] log ACL setup failed for {path}: {ex}");
        }
    }

    /// <summary>
    /// Line shape: local time to ten-thousandths of a second, managed thread id, level, category,
    /// an optional [id:name] event part (omitted when the id is 0 and the name empty), scopes,
    /// message, then " | " and the exception's ToString when present.
    /// </summary>
    private static string FormatLine(LogLevel logLevel, string categoryName, EventId eventId, string scopePart, string message, Exception? exception)
    {
        var eventPart = eventId.Id == 0 && string.IsNullOrEmpty(eventId.Name)
            ? string.Empty
            : $" [{eventId.Id}:{eventId.Name}]";
        var exceptionPart = exception == null ? string.Empty : $" | {exception}";
        return $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.ffff} [{Environment.CurrentManagedThreadId}] {ToLevelString(logLevel)} {categoryName}{eventPart}{scopePart} - {message}{exceptionPart}";
    }

    /// <summary>
    /// Short fixed labels, with Critical shown as FATAL; any other value falls back to its
    /// upper-case enum name.
    /// </summary>
    private static string ToLevelString(LogLevel level)
    {
        return level switch
        {
            LogLevel.Trace => "TRACE",
            LogLevel.Debug => "DEBUG",
            LogLevel.Information => "INFO",
            LogLevel.Warning => "WARN",
            LogLevel.Error => "ERROR",
            LogLevel.Critical => "FATAL",
            _ => level.ToString().ToUpperInvariant(),
        };
    }
}
