/*
 * Pure helpers that turn handoff install events into display values: the install prompt's title
 * and body, a 0–100 progress value, the status line shown under the app name, and whether a status
 * means paused. They hold no state, and the notification service copies their results onto
 * notification items.
 */
using RenroRix.Resources;

namespace RenroRix.Notifications;

internal static class HandoffInstallNotificationPolicy
{
    internal static InstallDialogText GetInstallDialogText(bool needInstallYyb, string? deviceName, string appName)
    {
        // needInstallYyb picks the prompt variant. Only that variant formats deviceName into the
        // body; the other formats appName alone.
        return needInstallYyb
            ? new(Strings.Handoff_InstallTitleYyb, string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Handoff_InstallContentYyb, deviceName, appName))
            : new(Strings.Handoff_InstallTitleFail, string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Handoff_InstallContentFail, appName));
    }

    internal static double GetProgressValue(double transferred, double total, double percent)
    {
        // A positive percent wins; otherwise the ratio is used. Examples: percent 0, transferred
        // 512, total 2048 gives 25; percent 150 gives 100; percent 0 and total 0 give 0 rather
        // than dividing by zero.
        return percent > 0
            ? Math.Clamp(percent, 0, 100)
            : total > 0
                ? Math.Clamp(transferred / total * 100, 0, 100)
                : 0;
    }

    internal static string GetStatusDisplayText(string? status)
    {
        // Null and blank statuses map to the installing text, and matching ignores case and
        // surrounding spaces. Unknown statuses are shown as sent, only trimmed, so " Verifying "
        // displays as "Verifying". status is non-null there because null was already mapped to the
        // empty case.
        return (status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "" => Strings.Handoff_InstallingStatus,
            "downloading" => Strings.Handoff_StatusDownloading,
            "paused" => Strings.Handoff_StatusPaused,
            "installing" => Strings.Handoff_InstallingStatus,
            _ => status!.Trim(),
        };
    }

    internal static bool IsPausedStatus(string? status)
    {
        // A null status yields false; " PAUSED " yields true.
        return string.Equals(status?.Trim(), "paused", StringComparison.OrdinalIgnoreCase);
    }

    internal readonly record struct InstallDialogText(string Title, string Content);
}
