/*
 * Static logging facade over Microsoft.Extensions.Logging. Initialize or Init installs an
 * AppLogging instance and its logger, and Shutdown falls back to a null logger. The level methods
 * send each message through Log, which wraps it in a scope naming the tag, the calling member and
 * the line. Until Init runs, messages go to NullLogger and are dropped. The Mask helpers shorten
 * device ids and URLs and hide query secrets before those values are written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RenroRix.Logging;

namespace TalneLin.Helper
{
    public static class LogHelper
    {
        /// <summary>
        /// Serializes Init and Shutdown, so the previous AppLogging is disposed once while it is
        /// being replaced.
        /// </summary>
        private static readonly object Gate = new();
        private const string LogPrefix = "TalneLin";
        private static ILogger _logger = NullLogger.Instance;
        private static AppLogging _logging;
        /// <summary>
        /// Matches the value after one of the listed parameter names when the name follows ? or
        /// &amp;, up to the next &amp; or whitespace; the name itself stays visible.
        /// </summary>
        private static readonly Regex QuerySecretRegex = new(
                @"(?<=[?&](?:token|key|secret|password|pwd|access_token|refresh_token|auth|code)=)[^&\s]+",
                RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static ILogger LoggerInstance => _logger;

        public static void Initialize()
        {
            Init(LoggingBootstrap.Create(LogPrefix, LogLevel.Debug));
        }

        /// <summary>
        /// Disposes any earlier instance before replacing it, so calling it again swaps the whole
        /// logging setup.
        /// </summary>
        public static void Init(AppLogging logging)
        {
            lock (Gate)
            {
                _logging?.Dispose();
                _logging = logging;
                _logger = logging.LoggerFactory.CreateLogger(LogPrefix);
            }
        }

        public static void Shutdown()
        {
            lock (Gate)
            {
                _logging?.Dispose();
                _logging = null;
                _logger = NullLogger.Instance;
            }
        }

        public static void Flush(TimeSpan? timeout = null)
        {
            _logging?.Flush(timeout);
        }

        /// <summary>
        /// Null gives "?", values of four characters or fewer come back unchanged, and longer
        /// values keep two characters at each end: "ABCDEF12" becomes "AB***12".
        /// </summary>
        public static string MaskDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId) || deviceId.Length <= 4)
            {
                return deviceId ?? "?";
            }
            return deviceId.Substring(0, 2) + "***" + deviceId.Substring(deviceId.Length - 2);
        }

        /// <summary>
        /// Line breaks become spaces first. A value that is not an absolute URI is cut to 64
        /// characters plus "..."; an absolute URI keeps only its scheme, host and any non-default
        /// port, followed by "/...", so its path and query are dropped.
        /// </summary>
        public static string MaskUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            string normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out Uri uri))
            {
                return normalized.Length <= 64 ? normalized : normalized.Substring(0, 64) + "...";
            }
            return uri.IsDefaultPort
                ? uri.Scheme + "://" + uri.Host + "/..."
                : $"{uri.Scheme}://{uri.Host}:{uri.Port}/...";
        }

        public static string MaskMessage(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            string normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Example: "?token=abc&x=1" becomes "?token=***&x=1".
            return QuerySecretRegex.Replace(normalized, "***");
        }

        /// <summary>
        /// member and line are filled in at each call site from the caller's member name and line,
        /// so callers pass only a tag and a message.
        /// </summary>
        public static void Error(string tag, string message,
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log(LogLevel.Error, tag, message, member, line);
        }

        public static void Fatal(string tag, string message,
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log(LogLevel.Critical, tag, message, member, line);
        }

        public static void Warn(string tag, string message,
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log(LogLevel.Warning, tag, message, member, line);
        }

        public static void Debug(string tag, string message,
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log(LogLevel.Debug, tag, message, member, line);
        }

        public static void Info(string tag, string message,
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log(LogLevel.Information, tag, message, member, line);
        }

        public static void Trace(string tag, string message,
            [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Log(LogLevel.Trace, tag, message, member, line);
        }

        /// <summary>
        /// Each entry gets its own scope, opened and disposed around the single Log call.
        /// </summary>
        private static void Log(LogLevel level, string tag, string message, string member, int line)
        {
            using var scope = _logger.BeginScope(CreateScope(tag, member, line));
            _logger.Log(level, message);
        }

        private static string CreateScope(string tag, string member, int line)
        {
            string normalizedTag = NormalizeTag(tag);
            if (string.IsNullOrWhiteSpace(member))
            {
                return normalizedTag;
            }

            return line > 0
                ? $"{normalizedTag}.{member}:{line}"
                : $"{normalizedTag}.{member}";
        }

        /// <summary>
        /// A blank tag becomes the prefix. "TalneLin" itself and tags starting with "TalneLin." are
        /// kept, and any other tag gets the prefix, so "TalneLinX" becomes "TalneLin.TalneLinX".
        /// </summary>
        private static string NormalizeTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                return LogPrefix;
            }
            return string.Equals(tag, LogPrefix, StringComparison.Ordinal) ||
                   tag.StartsWith("TalneLin.", StringComparison.Ordinal)
                ? tag
                : LogPrefix + "." + tag;
        }
    }
}
