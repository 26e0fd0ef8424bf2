/*
 * Defines the app-update notification item. The constructor fixes its presentation: a 60-second
 * timeout, pause on hover and a close button. It also turns an optional version into the title and
 * falls back to the built-in change-log lines when none are given. Create binds update, skip and
 * close commands to the left, right and end buttons and the close action. CreateDemo binds one
 * command to all four. IsNewerVersion decides whether a candidate version string should be offered
 * at all.
 */
using System.IO;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace RenroRix.Notifications;

/// <summary>
/// 电脑管家版本升级提示。
/// </summary>
public sealed class AppUpdateNotificationItem : NotificationItem
{
        private static readonly string[] DefaultChangeLogs =
    [
        "推送版本的更新内容",
        "推送版本的更新内容更新内容"
    ];

    public AppUpdateNotificationItem(
        string? version = null,
        string? changeLogs = null,
        bool canSkip = true)
    {
        Type = NotificationType.AppUpdate;
        Icon = Path.Combine(
            AppContext.BaseDirectory,
            "ControlCenter",
            "Assets",
            "notifications",
            "battery_not_original.png");
        TimeoutSeconds = 60;
        PauseOnHover = true;
        ShowCloseButton = true;
        // A null or whitespace-only version becomes empty, so the title then has no version
        // suffix.
        Version = version?.Trim() ?? string.Empty;
        Title = string.IsNullOrWhiteSpace(Version)
            ? "星河电脑管家新版本"
            : $"星河电脑管家新版本{Version}";
        CanSkip = canSkip;
        // Blank or whitespace-only change logs are replaced by the default lines joined with
        // newlines.
        Content = string.IsNullOrWhiteSpace(changeLogs)
            ? string.Join(Environment.NewLine, DefaultChangeLogs)
            : changeLogs;
    }

    public string Version { get; }

    internal static bool IsNewerVersion(string? candidate, Version currentVersion)
    {
        if (string.IsNullOrEmpty(candidate) ||
            !candidate.All(c => char.IsAsciiDigit(c) || c == '.') ||
            !System.Version.TryParse(candidate, out var parsedVersion) ||
            parsedVersion.Revision < 0)
        {
            return false;
        }

        return parsedVersion > currentVersion;
    }

    public bool CanSkip { get; }

    public string TimeIconPath { get; } = Path.Combine(
        AppContext.BaseDirectory,
        "ControlCenter",
        "Assets",
        "notifications",
        "time.svg");

    /// <summary>
    /// 创建用于本地测试的升级通知。
    /// </summary>
    public static AppUpdateNotificationItem CreateDemo(
        string? version = null,
        string? changeLogs = null,
        Action? close = null)
    {
        var item = new AppUpdateNotificationItem(version, changeLogs);
        // The command calls close when it is set and otherwise does nothing, so a demo item can be
        // built without a close action.
        var command = new RelayCommand(() => close?.Invoke());

        item.LeftButtonCommand = command;
        item.RightButtonCommand = command;
        item.EndButtonCommand = command;
        item.CloseCommand = command;
        return item;
    }

    public static AppUpdateNotificationItem Create(
        string version,
        string changeLogs,
        bool canSkip,
        ICommand updateCommand,
        ICommand closeCommand,
        ICommand skipCommand)
    {
        return new AppUpdateNotificationItem(version, changeLogs, canSkip)
        {
            LeftButtonCommand = updateCommand,
            RightButtonCommand = skipCommand,
            EndButtonCommand = closeCommand,
            CloseCommand = closeCommand
        };
    }
}
