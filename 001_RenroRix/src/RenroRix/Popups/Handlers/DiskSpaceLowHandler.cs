/*
 * Shows a disk-space warning with the remaining percentage read from the payload, and offers clean
 * or ignore. Either button, and the close button, suppresses further warnings, closes the
 * notification and asks the ControlCenter RPC service to stop its reminder; cleaning then opens
 * the PC cleaner. One lock guards the current notification and the suppression flag, which
 * SetReminderEnabled also toggles.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using RenroRix.ControlCenter.Services;
using RenroRix.Notifications;
using RenroRix.Popups.ViewModels;

namespace RenroRix.Popups.Handlers;

/// <summary>
/// Shows the disk space warning when the ControlCenter service
/// reports insufficient disk space.
/// </summary>
public sealed class DiskSpaceLowHandler : IPopupHandler, IReminderPopupHandler
{
    private static readonly AppLogger Log = AppLog.For<DiskSpaceLowHandler>();

    private readonly ControlCenterBusinessRpcService _businessRpcService;
    private readonly ControlCenterActionService _actionService;
    private readonly object _sync = new();
    private NotificationItem? _notification;
    /// <summary>
    /// Once true, every Show is dropped until SetReminderEnabled(true) clears it.
    /// </summary>
    private bool _reminderSuppressed;

    public DiskSpaceLowHandler()
        : this(new ControlCenterBusinessRpcService(), new ControlCenterActionService())
    {
    }

    internal DiskSpaceLowHandler(
        ControlCenterBusinessRpcService businessRpcService,
        ControlCenterActionService actionService)
    {
        _businessRpcService = businessRpcService;
        _actionService = actionService;
    }

    public PopupType Type => PopupType.DiskSpaceLow;

    public void Show(JsonElement? data)
    {
        // A payload without a valid 0–100 integer is logged and ignored, and any current
        // notification stays untouched.
        if (!TryReadSpaceNumber(data, out var spaceNumber))
        {
            Log.Warn("Disk space notification ignored: missing valid spacenum");
            return;
        }

        lock (_sync)
        {
            if (_reminderSuppressed)
                return;

            // A warning that is still visible is not duplicated; one closed elsewhere no longer
            // blocks a new one.
            if (_notification is not null &&
                NotificationService.Instance.IsVisible(_notification))
            {
                return;
            }
        }

        var notification = new NotificationItem
        {
            Type = NotificationType.DiskSpaceLow,
            Title = $"磁盘空间不足（剩余 {spaceNumber}%）",
            Content = "磁盘空间不足，请及时清理磁盘。",
            Icon = Path.Combine(AppContext.BaseDirectory, "ControlCenter", "Assets", "driver", "warn.svg"),
            LeftButtonText = "清理",
            LeftButtonCommand = new RelayCommand(Clean),
            RightButtonText = "忽略",
            RightButtonCommand = new RelayCommand(Ignore),
            CloseCommand = new RelayCommand(Ignore),
            TimeoutSeconds = null
        };

        // The reference is stored after showing so that Close can later remove this exact item.
        NotificationService.Instance.Show(notification);
        lock (_sync)
            _notification = notification;
    }

    /// <summary>
    /// Disabling sets suppression and closes the current warning; enabling only lifts suppression
    /// and shows nothing until the next Show.
    /// </summary>
    void IReminderPopupHandler.SetReminderEnabled(bool enabled)
    {
        lock (_sync)
            _reminderSuppressed = !enabled;
        if (!enabled)
            Close();
    }

    /// <summary>
    /// The reference is taken and cleared under the lock, and the notification service is called
    /// outside it.
    /// </summary>
    public void Close()
    {
        NotificationItem? notification;
        lock (_sync)
        {
            notification = _notification;
            _notification = null;
        }

        if (notification is not null)
        {
            NotificationService.Instance.Close(notification);
        }
    }

    /// <summary>
    /// Reads spacenum from a nested data object when there is one, else from the root. For example
    /// {"data":{"spacenum":12}} and {"spacenum":12} both give 12, while 12.5, 150 or a string give
    /// false.
    /// </summary>
    private static bool TryReadSpaceNumber(JsonElement? data, out int spaceNumber)
    {
        spaceNumber = 0;
        if (data is not { ValueKind: JsonValueKind.Object } root)
            return false;

        var payload = root.TryGetProperty("data", out var nestedData) &&
                      nestedData.ValueKind == JsonValueKind.Object
            ? nestedData
            : root;

        return payload.TryGetProperty("spacenum", out var spaceNode) &&
               spaceNode.ValueKind == JsonValueKind.Number &&
               spaceNode.TryGetInt32(out spaceNumber) &&
               spaceNumber is >= 0 and <= 100;
    }

    /// <summary>
    /// Suppression happens synchronously; the RPC call runs unawaited and logs its own failures.
    /// </summary>
    private void Ignore()
    {
        SuppressReminder();
        _ = StopReminderAsync();
    }

    private void Clean()
    {
        SuppressReminder();
        _ = StopReminderAndOpenCleanerAsync();
    }

    private void SuppressReminder()
    {
        lock (_sync)
            _reminderSuppressed = true;
        Close();
    }

    /// <summary>
    /// The reminder is stopped before the cleaner opens; a failed stop is only logged, so the
    /// cleaner still opens.
    /// </summary>
    private async Task StopReminderAndOpenCleanerAsync()
    {
        await StopReminderAsync().ConfigureAwait(false);
        if (!await _actionService.OpenPcCleanerAsync().ConfigureAwait(false))
        {
            Log.Warn("Open disk cleaner failed: main window or WebView unavailable");
        }
    }

    private async Task StopReminderAsync()
    {
        try
        {
            await _businessRpcService.InvokeRawAsync(
                "stop_insufficient_disk_space_reminder",
                "{}").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Stop disk space reminder failed");
        }
    }
}
