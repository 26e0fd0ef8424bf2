/*
 * Turns clipboard sync events from the SmartShare service into on-screen notifications. Initialize
 * subscribes the handlers once. Each handler first re-posts itself to the WPF dispatcher when it
 * is called off the UI thread, so the static state below is normally touched from one thread.
 * Paste popups are kept in a queue keyed by dialog type, and the newest popup receives transfer
 * progress. Conflict, error, copied and browsing messages are separate toasts. Button clicks run
 * service calls in the background, and failures are only logged.
 */
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

public static class ClipboardSyncNotificationService
{
    /// <summary>
    /// The empty nested class at the end of this class serves only as the logger's type argument.
    /// </summary>
    private static readonly AppLogger _log = AppLog.For<ClipboardSyncNotificationHelper>();
    private static bool _initialized;

    // Popups shown for pending pastes, in arrival order, together with their dialog type.
    // A close request removes the popup matching its type; the others stay visible.
    private static readonly LinkedList<(ClipboardSyncPopUpDialogType Type, NotificationItem Item)> _dialogQueue = new();
    /// <summary>
    /// Target of transfer-progress updates. It is cleared when its popup is closed, and progress is
    /// then ignored until the next popup arrives, even if older popups are still queued.
    /// </summary>
    private static NotificationItem? _currentDialogItem;
    /// <summary>
    /// Kept so that a new conflict toast can close the previous one first.
    /// </summary>
    private static NotificationItem? _conflictNotification;
    /// <summary>
    /// The two browsing messages are reused while they are visible, and OnCloseAllMsg closes them
    /// together.
    /// </summary>
    private static NotificationItem? _browseMsgNotification;
    private static NotificationItem? _browseSmartMsgNotification;

    public static void Initialize()
    {
        // Repeated calls return here, so the handlers are attached only once.
        if (_initialized) return;
        _initialized = true;

        var svc = SmartShareService.Instance;
        svc.ClipboardSyncPopUpDialog += OnPopUpDialog;
        svc.ClipboardSyncCloseDialog += OnCloseDialog;
        svc.ClipboardSyncTransferProgress += OnTransferProgress;
        svc.ClipboardSyncRequestResult += OnRequestResult;
        svc.ClipboardSyncCloseAllMsg += OnCloseAllMsg;
        svc.ClipboardSyncShowMsg += OnShowMsg;
        svc.ClipboardSyncShowSmartMsg += OnShowSmartMsg;
    }

    /// <summary>
    /// Returns true when the action was queued to the dispatcher, which tells the caller to stop.
    /// Returns false when the caller is already on the UI thread, or when there is no application
    /// dispatcher. In that case the caller carries on running on its current thread.
    /// </summary>
    private static bool SwitchToUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) return false;
        dispatcher.BeginInvoke(action);
        return true;
    }

    /// <summary>
    /// Pc and Pad get their own icons. Any other source shows the phone icon.
    /// </summary>
    private static string GetSourceIcon(ClipboardSyncDataSource source) => source switch
    {
        ClipboardSyncDataSource.Pc => "clipboard_pc_gray.svg",
        ClipboardSyncDataSource.Pad => "clipboard_pad_gray.svg",
        _ => "clipboard_phone_gray.svg",
    };

    private static void OnPopUpDialog(ClipboardSyncPopUpDialogEventArgs args)
    {
        // The lambda re-enters this method on the UI thread, where CheckAccess succeeds and the
        // body runs.
        if (SwitchToUiThread(() => OnPopUpDialog(args))) return;

        _log.Info($"OnPopUpDialog: type={args.Type}, device={AppLog.MaskMessage(args.DeviceName)}, source={args.Source}");

        if (args.Type == ClipboardSyncPopUpDialogType.ConflictTip)
        {
            // Conflict means someone else raced the same sync. Drop the oldest queued
            // popup and surface a single informational toast.
            var head = _dialogQueue.First;
            if (head != null)
            {
                _dialogQueue.RemoveFirst();
                NotificationService.Instance.Close(head.Value.Item);
                // If the removed popup was the progress target, progress has no target until the
                // next popup is shown.
                if (ReferenceEquals(_currentDialogItem, head.Value.Item))
                    _currentDialogItem = null;
            }

            // Only one conflict toast is kept: the previous one is closed before the new one is
            // shown.
            if (_conflictNotification != null)
                NotificationService.Instance.Close(_conflictNotification);

            // The value returned by Show is the item that the next conflict closes.
            _conflictNotification = NotificationService.Instance.Show(new NotificationItem
            {
                Type = NotificationType.ClipboardSync,
                Title = Strings.ClipboardSync_ConflictTip,
                Content = string.Empty,
                Icon = GetSourceIcon(args.Source),
                TimeoutSeconds = 5,
            });
            return;
        }

        var isProgress = args.Type == ClipboardSyncPopUpDialogType.Progress;
        // A null, empty or whitespace-only device name is shown as the unknown-device string.
        var device = string.IsNullOrWhiteSpace(args.DeviceName)
            ? Strings.ClipboardSync_UnknownDevice
            : args.DeviceName;

        // Only Progress popups set ShowProgress. Other types still queue and can become the
        // progress target, but progress updates set only the values and text, never ShowProgress.
        var item = new NotificationItem
        {
            Type = NotificationType.ClipboardSync,
            Title = string.Format(Strings.ClipboardSync_PasteFrom, device),
            Icon = GetSourceIcon(args.Source),
            ShowProgress = isProgress,
            LeftButtonText = Strings.ClipboardSync_CancelReceive,
            LeftButtonCommand = new RelayCommand(() =>
                RunSmartShareActionAsync(
                    SmartShareService.Instance.CancelPasteAsync,
                    "CancelPaste")),
        };
        // Transfer-progress updates target the most recently shown popup.
        _currentDialogItem = item;
        // The entry records the dialog type so that OnCloseDialog can match close requests against
        // it.
        _dialogQueue.AddLast((args.Type, item));
        NotificationService.Instance.Show(item);
    }

    private static void OnCloseDialog(ClipboardSyncPopUpDialogType type)
    {
        if (SwitchToUiThread(() => OnCloseDialog(type))) return;

        // Find the dialog matching this close request. Other queued popups
        // remain visible — they're for concurrent pastes that are still expecting
        // progress events.
        var link = _dialogQueue.First;
        // Linear scan from the oldest entry. If two popups share a type, the older one is closed
        // first.
        while (link != null && link.Value.Type != type)
            link = link.Next;

        // A close for a type with nothing queued is only logged. This happens, for example, when a
        // conflict already removed that popup.
        if (link == null)
        {
            _log.Debug($"OnCloseDialog: type={type}, no matching item in queue");
            return;
        }

        var item = link.Value.Item;
        _dialogQueue.Remove(link);
        NotificationService.Instance.Close(item);
        if (ReferenceEquals(_currentDialogItem, item))
            _currentDialogItem = null;
    }

    private static void OnTransferProgress(ClipboardSyncTransferProgressEventArgs args)
    {
        if (SwitchToUiThread(() => OnTransferProgress(args))) return;
        // This guard means the percentage below never divides by zero or by a negative total; such
        // events are dropped.
        if (args.TotalLength <= 0) return;

        var item = _currentDialogItem;
        if (item == null) return;

        // Multiplying by 100.0 keeps the result fractional: 512 of 2048 bytes gives 25.0, and 1 of
        // 3 gives about 33.3.
        var percent = args.TransferredLength * 100.0 / args.TotalLength;
        var progressText = TransferProgressTextFormatter.Format(
            args.TotalLength,
            args.TransferredLength);
        // The maximum is fixed at 100 so the value reads as a percentage. When TextShow is false,
        // the text is set to null rather than left as it was.
        NotificationService.Instance.Update(item, i =>
        {
            i.ProgressMaximum = 100;
            i.ProgressValue = percent;
            i.ProgressText = args.TextShow ? progressText : null;
        });
    }

    private static void OnRequestResult(ClipboardSyncRequestResultEventArgs args)
    {
        if (SwitchToUiThread(() => OnRequestResult(args))) return;
        _log.Info($"OnRequestResult: seqId={args.SeqId}, deviceId={AppLog.MaskDeviceId(args.DeviceId)}, errorType={args.ErrorType}");

        // Error types without a mapping produce null and show nothing. The request is logged above
        // either way.
        var notification = ClipboardSyncErrorNotificationFactory.Create(args.ErrorType);
        if (notification != null)
            NotificationService.Instance.Show(notification);
    }

    private static void OnCloseAllMsg()
    {
        if (SwitchToUiThread(OnCloseAllMsg)) return;

        // Each field is nulled after closing, so the next show message builds a fresh
        // notification.
        if (_browseMsgNotification != null)
        {
            NotificationService.Instance.Close(_browseMsgNotification);
            _browseMsgNotification = null;
        }

        if (_browseSmartMsgNotification != null)
        {
            NotificationService.Instance.Close(_browseSmartMsgNotification);
            _browseSmartMsgNotification = null;
        }
    }

    private static void OnShowMsg(string content, bool isPad)
    {
        if (SwitchToUiThread(() => OnShowMsg(content, isPad))) return;

        // While the copied-to-clipboard message is still visible, only its content is replaced.
        // Once it has timed out or closed, a new one is built and the field is reassigned.
        if (_browseMsgNotification != null && NotificationService.Instance.IsVisible(_browseMsgNotification))
        {
            NotificationService.Instance.Update(_browseMsgNotification, i => i.Content = content);
            return;
        }

        var icon = isPad ? "clipboard_pad_gray.svg" : "clipboard_phone_gray.svg";
        _browseMsgNotification = new NotificationItem
        {
            Type = NotificationType.ClipboardSync,
            Title = Strings.ClipboardSync_CopiedToClipboard,
            Content = content,
            Icon = icon,
            RightButtonText = Strings.ClipboardSync_NoMoreTips,
            RightButtonCommand = new RelayCommand(() =>
                RunSmartShareActionAsync(
                    SmartShareService.Instance.DisableClipBoardMsgAsync,
                    "DisableClipBoardMsg")),
            TimeoutSeconds = 10,
        };
        NotificationService.Instance.Show(_browseMsgNotification);
    }

    private static void RunSmartShareActionAsync(
        Func<Task<bool>> action,
        string operation)
    {
        // The task is discarded. The core method catches every exception from the action, so a
        // failing call started by a button never propagates.
        _ = RunSmartShareActionCoreAsync(action, operation);
    }

    private static async Task RunSmartShareActionCoreAsync(
        Func<Task<bool>> action,
        string operation)
    {
        try
        {
            // ConfigureAwait(false) lets the logging after the await run off the UI thread.
            // Nothing after the await touches notification state.
            var handled = await action().ConfigureAwait(false);
            // A false result is logged as a warning, at the same level as an exception.
            if (!handled)
                _log.Warn($"{operation} returned false");
        }
        catch (Exception ex)
        {
            // Only the exception type name and a masked message reach the log.
            _log.Warn($"{operation} failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    private static void OnShowSmartMsg(string content, bool isPad)
    {
        if (SwitchToUiThread(() => OnShowSmartMsg(content, isPad))) return;

        // Same reuse rule as OnShowMsg, but tracked in its own field, so both browsing messages
        // can be visible at once.
        if (_browseSmartMsgNotification != null && NotificationService.Instance.IsVisible(_browseSmartMsgNotification))
        {
            NotificationService.Instance.Update(_browseSmartMsgNotification, i => i.Content = content);
            return;
        }

        var title = isPad ? Strings.ClipboardSync_PadBrowsing : Strings.ClipboardSync_PhoneBrowsing;
        var icon = isPad ? "clipboard_pad_gray.svg" : "clipboard_phone_gray.svg";
        _browseSmartMsgNotification = new NotificationItem
        {
            Type = NotificationType.ClipboardSync,
            Title = title,
            Content = content,
            Icon = icon,
            RightButtonText = Strings.ClipboardSync_Open,
            RightButtonCommand = new RelayCommand(() =>
                RunSmartShareActionAsync(
                    () => SmartShareService.Instance.OpenSmartClipBoardAsync(content),
                    "OpenSmartClipBoard")),
            TimeoutSeconds = 10,
        };
        NotificationService.Instance.Show(_browseSmartMsgNotification);
    }

    private class ClipboardSyncNotificationHelper
    {
    }
}
