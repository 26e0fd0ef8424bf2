/*
 * Records how long startup takes when either environment variable is set. Each Mark call stores a
 * stage name with its milliseconds since process start. The first WebView navigation completion
 * adds a final mark, writes all marks to the trace file, and signals the named event. When neither
 * variable is set, every entry point returns immediately.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace RenroRix;

/// <summary>
/// 启动性能探针。仅当显式设置了环境变量时生效，默认情况下是一个零开销的空操作。
///
/// 用途：分阶段测量 release 二进制的冷启动耗时，定位主窗口首屏瓶颈
/// （引擎初始化 / 启动页网页化 / WebView 预热）。
///
/// 环境变量：
///   XPM2_STARTUP_EVENT — 命名事件名。WebView 首次导航完成后 Set 该事件，
///                        外部计时脚本借此在主窗口完全可交互时即时出结果。
///   XPM2_STARTUP_TRACE — 文件路径。各阶段时间点（相对进程启动的毫秒数）写入该文件，
///                        供外部脚本读取。
/// </summary>
internal static class StartupProbe
{
    private const string EventNameVariable = "XPM2_STARTUP_EVENT";
    private const string TraceFileVariable = "XPM2_STARTUP_TRACE";

    /// <summary>
    /// This is read once when the type is initialized, so changing the variables later has no
    /// effect.
    /// </summary>
    private static readonly bool Enabled =
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(EventNameVariable))
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(TraceFileVariable));

    /// <summary>
    /// The process start time is queried only when the probe is enabled.
    /// </summary>
    private static readonly DateTime ProcessStart = Enabled
        ? Process.GetCurrentProcess().StartTime
        : default;

    private static readonly List<(string Name, double Ms)> Marks = new();
    private static readonly object Gate = new();

    /// <summary>记录一个阶段时间点，相对进程启动的毫秒数。</summary>
    public static void Mark(string name)
    {
        if (!Enabled) return;
        // Example: if the process started at 10:00:00.000 and this runs at 10:00:01.2345, the mark
        // is 1234.5 ms.
        var ms = (DateTime.Now - ProcessStart).TotalMilliseconds;
        lock (Gate)
        {
            Marks.Add((name, ms));
        }
    }

    /// <summary>
    /// 在 WebView 首次导航完成后触发 nav_completed 标记、写出 trace，并 Signal 命名事件。
    /// 只统计导航开始之前（启动期）的导航，对之后的页面跳转不起作用。
    /// </summary>
    public static void SignalOnFirstNavigationCompleted(WebView2 webView)
    {
        if (!Enabled) return;

        webView.NavigationCompleted += OnNav;

        void OnNav(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The handler removes itself first, so only the first completed navigation is recorded
            // and later navigations do not rewrite the trace.
            webView.NavigationCompleted -= OnNav;
            Mark("nav_completed");
            FlushTrace();

            var eventName = Environment.GetEnvironmentVariable(EventNameVariable);
            // The event must already exist, created by the waiting script; if it does not, nothing
            // is signaled, but the trace has already been written.
            if (!string.IsNullOrEmpty(eventName)
                && EventWaitHandle.TryOpenExisting(eventName, out var handle))
            {
                using (handle)
                {
                    handle.Set();
                }
            }
        }
    }

    private static void FlushTrace()
    {
        var traceFile = Environment.GetEnvironmentVariable(TraceFileVariable);
        if (string.IsNullOrEmpty(traceFile)) return;

        lock (Gate)
        {
            // Each line has the form "name,ms" with one decimal place, and the invariant culture
            // keeps the dot separator, for example "nav_completed,1234.5"; the file is overwritten
            // each time.
            var lines = Marks.Select(m => $"{m.Name},{m.Ms.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
            File.WriteAllLines(traceFile, lines);
        }
    }
}
