using System.Diagnostics;
using RenroRix.Logging;

namespace TalneLin.Helper
{
    /// <summary>
    /// 日志辅助类
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// One named logger, "TalneLin", is shared by every call in this class, so all entries land
        /// under the same category.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.CreateLogger("TalneLin");
        /// <summary>
        /// 是否启用了日志
        /// </summary>
        public static bool IsLogEnabled = false;

        /// <summary>
        /// 记录调试级别日志
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="message">日志消息</param>
        /// <param name="method">方法名</param>
        /// <param name="lineNumber">行号</param>
        public static void Debug(string fileName, string? message = null, string? method = null, int lineNumber = 0)
        {
            // Each level forwards its arguments unchanged; lineNumber stays 0 when the caller
            // passes none.
            Logger.Debug(fileName, message, method, lineNumber);
        }

        /// <summary>
        /// 记录信息级别日志
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="message">日志消息</param>
        /// <param name="method">方法名</param>
        /// <param name="lineNumber">行号</param>
        public static void Info(string fileName, string? message = null, string? method = null, int lineNumber = 0)
        {
            Logger.Info(fileName, message, method, lineNumber);
        }

        /// <summary>
        /// 记录警告级别日志
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="message">日志消息</param>
        /// <param name="method">方法名</param>
        /// <param name="lineNumber">行号</param>
        public static void Warn(string fileName, string? message = null, string? method = null, int lineNumber = 0)
        {
            Logger.Warn(fileName, message, method, lineNumber);
        }

        /// <summary>
        /// 记录错误级别日志
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="message">错误消息</param>
        /// <param name="method">方法名</param>
        /// <param name="lineNumber">行号</param>
        public static void Error(string fileName, string? message = null, string? method = null, int lineNumber = 0)
        {
            Logger.Error(fileName, message, method, lineNumber);
        }

        /// <summary>
        /// 记录关键级别日志
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="message">关键消息</param>
        /// <param name="method">方法名</param>
        /// <param name="lineNumber">行号</param>
        public static void Fatal(string fileName, string? message = null, string? method = null, int lineNumber = 0)
        {
            Logger.Fatal(fileName, message, method, lineNumber);
        }

        /// <summary>
        /// Masking is delegated to the logging library; callers run exception messages through it
        /// before logging them, as the theme and settings code does.
        /// </summary>
        public static string MaskMessage(string? message)
        {
            return RenroRix.Logging.LogHelper.MaskMessage(message);
        }

        /// <summary>
        /// Counterpart of MaskMessage for a single field rather than free text; null is handed on
        /// to the library as is.
        /// </summary>
        public static string MaskValue(string? value)
        {
            return RenroRix.Logging.LogHelper.MaskValue(value);
        }
    }
}
