/*
 * Builds the audio-share notification item and the exposure event payload. It uses a three-second
 * timeout and a bare icon file name rather than a full path.
 */
using System.Text.Json.Nodes;
using RenroRix.ControlCenter.Models;

namespace RenroRix.Notifications;

/// <summary>
/// 构建独立于灵动岛 WebView 的隔空听声智能共享弹窗状态。
/// </summary>
internal static class AudioShareNotificationFactory
{
    internal const string Icon = "phone_gray.svg";
    internal const int TimeoutSeconds = 3;
    internal const string ExposureTip = "1262.13.0.1.29759";

    /// <summary>
    /// 创建隔空听声建立连接提示。
    /// </summary>
    /// <param name="title">通知标题。</param>
    /// <param name="contentFormat">正文格式，需包含一个 {0}。</param>
    /// <param name="deviceName">设备名称。</param>
    /// <exception cref="ArgumentNullException">标题、正文模板或设备名称为空时抛出。</exception>
    /// <exception cref="FormatException">正文模板不是有效的复合格式字符串时抛出。</exception>
    internal static NotificationItem Create(string title, string contentFormat, string deviceName)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(contentFormat);
        ArgumentNullException.ThrowIfNull(deviceName);

        // The device name fills placeholder {0} using the current culture, so "Connected to {0}"
        // with "Phone" gives "Connected to Phone". A template that refers to {1} throws
        // FormatException.
        return new NotificationItem
        {
            Type = NotificationType.AudioShare,
            Title = title,
            Content = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                contentFormat,
                deviceName),
            Icon = Icon,
            TimeoutSeconds = TimeoutSeconds
        };
    }

    /// <summary>
    /// Each call returns a new object shaped as
    /// {"eventName":"expose","properties":{"tip":ExposureTip}}, so a caller can modify it without
    /// affecting other calls.
    /// </summary>
    internal static JsonObject CreateExposureParameters() => new()
    {
        ["eventName"] = "expose",
        ["properties"] = new JsonObject
        {
            ["tip"] = ExposureTip
        }
    };
}
