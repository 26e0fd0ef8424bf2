/*
 * Provides a process-wide logging façade. A static holder keeps one AppLogging instance and a
 * default ILogger, created either by Initialize or lazily by the first For<T> call. Shutdown tears
 * them down and swaps in a no-op logger. The static Trace to Fatal methods write through that
 * default logger, while For<T> hands out AppLogger wrappers bound to a per-type category. The Mask
 * helpers shorten paths, URLs, argument lists, messages and device identifiers before they are
 * logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.RegularExpressions;
using RenroRix.Logging;

namespace RenroRix
{
    public static class AppLog
    {
        /// <summary>
        /// Volatile so lock-free readers see the latest instance; all writes happen under Gate.
        /// </summary>
        private static volatile AppLogging? _logging;
        /// <summary>
        /// Starts as the no-op logger, so static calls made before any initialization are silently
        /// discarded.
        /// </summary>
        private static volatile ILogger _log = NullLogger.Instance;
        private static readonly object Gate = new();
        /// <summary>
        /// The lookbehind matches only the value after a parameter such as "?token=" or
        /// "&amp;pwd=", up to the next &amp; or whitespace, so the name survives:
        /// "a?token=abc&amp;x=1" becomes "a?token=***&amp;x=1".
        /// </summary>
        private static readonly Regex QuerySecretRegex = new("(?<=[?&](?:token|key|secret|password|pwd|access_token|refresh_token|auth|code)=)[^&\\s]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Disposes any earlier instance first, so repeated calls replace the providers instead of
        /// stacking them; AppLoggers created earlier keep loggers from the old factory.
        /// </summary>
        public static void Initialize()
        {
            lock (Gate)
            {
                _logging?.Dispose();
                _logging = LoggingBootstrap.Create("RenroRix", LogLevel.Debug);
                _log = _logging.LoggerFactory.CreateLogger("RenroRix");
            }
        }

        /// <summary>
        /// After this, a later For&lt;T&gt; call lazily recreates logging through GetLoggerFactory.
        /// </summary>
        public static void Shutdown()
        {
            lock (Gate)
            {
                _logging?.Dispose();
                _logging = null;
                _log = NullLogger.Instance;
            }
        }

        /// <summary>
        /// Does nothing when no logging instance exists.
        /// </summary>
        public static void Flush(TimeSpan? timeout = null)
        {
            _logging?.Flush(timeout);
        }

        public static ILogger Logger => _log;

        public static void Trace(string msg) => _log.LogTrace(msg);
        public static void Debug(string msg) => _log.LogDebug(msg);
        public static void Info(string msg) => _log.LogInformation(msg);
        public static void Warn(string msg) => _log.LogWarning(msg);
        public static void Warn(string msg, Exception ex) => _log.LogWarning(ex, msg);
        /// <summary>
        /// The message is passed as a template with no arguments, so braces in it are read as
        /// placeholders by the logging extensions.
        /// </summary>
        public static void Error(string msg, Exception? ex = null)
        {
            if (ex != null)
                _log.LogError(ex, msg);
            else
                _log.LogError(msg);
        }

        public static void Fatal(string msg, Exception? ex = null)
        {
            if (ex != null)
                _log.LogCritical(ex, msg);
            else
                _log.LogCritical(msg);
        }

        /// <summary>
        /// The category is the short type name, so same-named types in different namespaces share
        /// one category.
        /// </summary>
        public static AppLogger For<T>() => new AppLogger(GetLoggerFactory().CreateLogger(typeof(T).Name));

        public static string MaskPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                // Keeps only the last segment: "C:\data\file.txt" becomes "...\file.txt". A
                // trailing separator yields an empty name, and any exception from GetFileName is
                // swallowed; both end at "<path>".
                var name = Path.GetFileName(path);
                if (!string.IsNullOrEmpty(name))
                {
                    return "...\\" + name;
                }
            }
            catch
            {
            }

            return "<path>";
        }

        public static string MaskUrl(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var sanitized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Input that isn't an absolute URI is returned as is, cut to 64 characters plus "..."
            // when longer.
            if (!Uri.TryCreate(sanitized, UriKind.Absolute, out var uri))
            {
                return sanitized.Length > 64 ? sanitized.Substring(0, 64) + "..." : sanitized;
            }

            return uri.IsDefaultPort
                ? $"{uri.Scheme}://{uri.Host}/..."
                : $"{uri.Scheme}://{uri.Host}:{uri.Port}/...";
        }

        public static string MaskCommandLineArgs(IReadOnlyList<string>? args)
        {
            if (args == null || args.Count == 0)
            {
                return "count=0";
            }

            // Only the argument count and the masked first element are logged.
            return $"count={args.Count}, exe={MaskPath(args[0])}";
        }

        public static string MaskMessage(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Line breaks become spaces before masking, so one value cannot span several log
            // lines.
            var message = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return QuerySecretRegex.Replace(message, "***");
        }

        public static string MaskDeviceId(string? deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return string.Empty;
            }

            // Short IDs are hidden entirely; longer ones keep the last four characters, e.g.
            // "ABCDEFG" becomes "****DEFG".
            if (deviceId.Length <= 4)
            {
                return "****";
            }

            return "****" + deviceId.Substring(deviceId.Length - 4);
        }

        /// <summary>
        /// Double-checked creation: the volatile field is read without the lock, then rechecked
        /// under Gate so concurrent first callers build only one instance. It also sets _log, so
        /// the static methods start logging too.
        /// </summary>
        private static ILoggerFactory GetLoggerFactory()
        {
            var logging = _logging;
            if (logging != null)
            {
                return logging.LoggerFactory;
            }

            lock (Gate)
            {
                if (_logging == null)
                {
                    _logging = LoggingBootstrap.Create("RenroRix", LogLevel.Debug);
                    _log = _logging.LoggerFactory.CreateLogger("RenroRix");
                }

                return _logging.LoggerFactory;
            }
        }
    }

    /// <summary>
    /// Forwards each call to one ILogger; the params overloads pass the message as a template with
    /// its arguments.
    /// </summary>
    public sealed class AppLogger
    {
        private readonly ILogger _logger;

        public AppLogger(ILogger logger)
        {
            _logger = logger;
        }

        public void Trace(string message) => _logger.LogTrace(message);
        public void Trace(string message, params object?[] args) => _logger.LogTrace(message, args);

        public void Debug(string message) => _logger.LogDebug(message);
        public void Debug(string message, params object?[] args) => _logger.LogDebug(message, args);

        public void Info(string message) => _logger.LogInformation(message);
        public void Info(string message, params object?[] args) => _logger.LogInformation(message, args);

        public void Warn(string message) => _logger.LogWarning(message);
        public void Warn(string message, params object?[] args) => _logger.LogWarning(message, args);
        public void Warn(Exception exception, string message) => _logger.LogWarning(exception, message);
        public void Warn(Exception exception, string message, params object?[] args) => _logger.LogWarning(exception, message, args);

        public void Error(string message) => _logger.LogError(message);
        public void Error(string message, params object?[] args) => _logger.LogError(message, args);
        public void Error(Exception exception, string message) => _logger.LogError(exception, message);
        public void Error(Exception exception, string message, params object?[] args) => _logger.LogError(exception, message, args);

        public void Fatal(string message) => _logger.LogCritical(message);
        public void Fatal(string message, params object?[] args) => _logger.LogCritical(message, args);
        public void Fatal(Exception exception, string message) => _logger.LogCritical(exception, message);
        public void Fatal(Exception exception, string message, params object?[] args) => _logger.LogCritical(exception, message, args);
    }
}
