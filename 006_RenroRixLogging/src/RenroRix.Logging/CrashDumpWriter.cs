/*
 * Hooks process-wide unhandled-exception events once via Initialize. On a fatal Dispatcher or
 * AppDomain exception it logs the error, writes one mini dump of the current process through
 * dbghelp, then calls the caller's flush delegate so buffered log lines reach disk. The logger,
 * process name and flush delegate sit in static fields shared by all handlers, and the process
 * name also picks the dump folder. Unobserved task exceptions are only logged and flushed.
 * TryWriteDump can also be called directly, but at most one dump is attempted per process.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32.SafeHandles;
using System.Windows;
using System.Windows.Threading;

namespace RenroRix.Logging;

/// <summary>
/// 进程级崩溃捕获:监听 WPF Dispatcher / AppDomain 未处理异常,落盘日志后用 MiniDumpWriteDump 抓一份 mini dump。
/// 每个进程独立调用、各管各,不跨进程通信。
/// </summary>
[ExcludeFromCodeCoverage(Justification = "崩溃 dump 写入依赖 WPF 未处理异常事件和 dbghelp.dll，单元测试不应主动触发进程崩溃。")]
public static class CrashDumpWriter
{
    private const string DumpReasonDispatcherUnhandled = "dispatcher-unhandled";
    private const string DumpReasonAppDomainUnhandled = "appdomain-unhandled";

    private static readonly object Gate = new();

    /// <summary>
    /// Defaults to the running process name, so a dump taken before Initialize still lands in a
    /// per-process folder; Initialize replaces it.
    /// </summary>
    private static string _processName = Process.GetCurrentProcess().ProcessName;
    private static ILogger _logger = NullLogger.Instance;
    /// <summary>
    /// Interlocked flags: each goes from 0 to 1 once and never resets.
    /// </summary>
    private static int _dumpWritten;
    private static int _initialized;
    private static Action<TimeSpan?>? _flushLog;

    /// <summary>
    /// Rebuilt from _processName on every read, so an Initialize call with another name moves later
    /// dumps to a different folder under CommonApplicationData.
    /// </summary>
    public static string DumpDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MI", "PCManager", "Dump", _processName);

    /// <summary>
    /// 在进程入口处调用一次,挂上所有未处理异常钩子。
    /// </summary>
    public static void Initialize(Application application, string processName, ILogger logger, Action<TimeSpan?>? flushLog = null)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentException.ThrowIfNullOrWhiteSpace(processName);
        ArgumentNullException.ThrowIfNull(logger);

        // Settings are replaced on every call, including repeated ones; only the hook wiring below
        // is limited to the first call.
        lock (Gate)
        {
            _processName = processName;
            _logger = logger;
            _flushLog = flushLog;
        }

        if (Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Creating the folder here is best effort; TryWriteDump creates it again before writing,
        // so a failure here only logs a warning.
        try
        {
            Directory.CreateDirectory(DumpDirectory);
            _logger.LogInformation("Crash dump initialized, dump dir: {DumpDirectory}", MaskPath(DumpDirectory));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Crash dump directory init failed: {DumpDirectory}", MaskPath(DumpDirectory));
        }
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _logger.LogCritical(e.Exception, "Dispatcher unhandled exception");
        TryWriteDump(DumpReasonDispatcherUnhandled, e.Exception);
        // 不吞掉异常,让崩溃继续传播(否则 WPF 行为会变化、可能死循环)
        e.Handled = false;
        FlushLog();
    }

    private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; in that case ex is null and only the
        // terminating flag is logged.
        var ex = e.ExceptionObject as Exception;
        _logger.LogCritical(ex, "AppDomain unhandled exception, terminating: {IsTerminating}", e.IsTerminating);
        TryWriteDump(DumpReasonAppDomainUnhandled, ex);
        FlushLog();
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Only logs and flushes: the exception is neither marked observed nor dumped.
        _logger.LogError(e.Exception, "Unobserved task exception");
        FlushLog();
    }

    /// <summary>
    /// Returns the full dump path on success. Returns null when a dump was already attempted, when
    /// the native call fails (the partial file is then deleted) or when any step throws; every
    /// failure is logged, not thrown.
    /// </summary>
    public static string? TryWriteDump(string reason, Exception? exception = null)
    {
        // 进程生命周期内只写一次 dump,避免「致命异常 → MessageBox → dump」导致重复写
        if (Interlocked.Exchange(ref _dumpWritten, 1) != 0)
        {
            // The flag is set even if the first attempt fails, so no later call retries.
            _logger.LogWarning("Crash dump skipped because one dump has already been written, reason: {Reason}", reason);
            return null;
        }

        try
        {
            Directory.CreateDirectory(DumpDirectory);
            var dumpPath = BuildDumpPath(reason);

            using var process = Process.GetCurrentProcess();
            // CreateNew throws if the name already exists, and the catch turns that into a null
            // result; FileShare.Read lets others read the file while the dump is being written.
            using var stream = new FileStream(
                dumpPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.WriteThrough);

            // MiniDumpNormal with no exception parameter: the exception is recorded only in the
            // log line, not inside the dump.
            var success = MiniDumpWriteDump(
                process.Handle,
                (uint)process.Id,
                stream.SafeFileHandle,
                MiniDumpType.MiniDumpNormal,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);

            if (!success)
            {
                var error = Marshal.GetLastWin32Error();
                _logger.LogError(exception, "Crash dump write failed, error: {Error}, path: {DumpPath}", error, MaskPath(dumpPath));
                SafeDelete(dumpPath);
                return null;
            }

            _logger.LogCritical(exception, "Crash dump written: {DumpPath}", MaskPath(dumpPath));
            return dumpPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Crash dump write failed, reason: {Reason}", reason);
            return null;
        }
    }

    /// <summary>
    /// Keeps only the last path segment for log output, e.g. a full dump path becomes
    /// ...\App_..._pid42_dispatcher-unhandled.dmp. Blank input gives an empty string, and a path
    /// with no file-name part gives &lt;path&gt;.
    /// </summary>
    private static string MaskPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            var fileName = Path.GetFileName(path);
            if (!string.IsNullOrEmpty(fileName))
            {
                return @"...\" + fileName;
            }
        }
        catch
        {
        }

        return "<path>";
    }

    /// <summary>
    /// Yields &lt;process&gt;_yyyyMMdd_HHmmss_fff_pid&lt;id&gt;_&lt;reason&gt;.dmp in local time;
    /// the millisecond stamp and pid keep names distinct for CreateNew.
    /// </summary>
    private static string BuildDumpPath(string reason)
    {
        var safeReason = MakeFileNameSafe(reason);
        var fileName = $"{_processName}_{DateTime.Now:yyyyMMdd_HHmmss_fff}_pid{Environment.ProcessId}_{safeReason}.dmp";
        return Path.Combine(DumpDirectory, fileName);
    }

    /// <summary>
    /// Replaces each character not allowed in a file name with '_', e.g. "a:b" becomes "a_b"; null
    /// or blank input becomes "unknown".
    /// </summary>
    private static string MakeFileNameSafe(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
    }

    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // dump 文件残留无关紧要
        }
    }

    /// <summary>
    /// Passes a two-second limit to the delegate; if Initialize got no delegate, this does nothing.
    /// </summary>
    private static void FlushLog()
    {
        try
        {
            // 让崩溃前最后几行确实写入磁盘,而不是停留在 StreamWriter 缓冲
            _flushLog?.Invoke(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Flush 失败不影响后续崩溃流程
        }
    }

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(
        IntPtr hProcess,
        uint processId,
        SafeFileHandle hFile,
        MiniDumpType dumpType,
        IntPtr exceptionParam,
        IntPtr userStreamParam,
        IntPtr callbackParam);

    private enum MiniDumpType : uint
    {
        MiniDumpNormal = 0
    }
}
