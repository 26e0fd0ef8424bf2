using NLog;

namespace SubtitleTranscription.Utils
{
    /// <summary>
    /// 日志辅助类，App.InitLogger 配置 NLog 后通过 Init 传入日志对象
    /// </summary>
    public static class LogHelper
    {
        private static Logger _logger;

        public static void Init(Logger logger)
        {
            _logger = logger;
        }

        public static void Debug(string tag, string message, string method = null, int lineNumber = 0)
        {
            Write(LogLevel.Debug, tag, message, method, lineNumber);
        }

        public static void Info(string tag, string message, string method = null, int lineNumber = 0)
        {
            Write(LogLevel.Info, tag, message, method, lineNumber);
        }

        public static void Error(string tag, string message, string method = null, int lineNumber = 0)
        {
            Write(LogLevel.Error, tag, message, method, lineNumber);
        }

        private static void Write(LogLevel level, string tag, string message, string method, int lineNumber)
        {
            if (_logger == null)
            {
                return;
            }
            string scope = string.IsNullOrEmpty(method) ? tag : (lineNumber > 0 ? $"{tag}.{method}:{lineNumber}" : $"{tag}.{method}");
            _logger.Log(level, $"[{scope}] {message}");
        }
    }
}
