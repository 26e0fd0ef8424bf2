/*
 * Shows distributed-file prompts raised by the SmartShare service and sends user responses back to
 * it. The prompts are a file toast, a peer-to-peer conflict warning and NorsaFen permission
 * authentication dialogs. Initialize attaches the four handlers once. Each handler first goes
 * through SwitchToUiThreadOrDrop, which re-posts it to the WPF dispatcher or drops it when no
 * usable dispatcher exists. Each kind of prompt keeps its current item in a static field. Its
 * OnClosed callback clears that field only if it still points at that item, and the field is how
 * duplicate requests are detected.
 */
using CommunityToolkit.Mvvm.Input;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

public static class DistributedFileNotificationService
{
    /// <summary>
    /// The empty nested class at the end of this class only supplies the logger's type argument.
    /// </summary>
    private static readonly AppLogger _log = AppLog.For<DistributedFileNotificationServiceHelper>();
    private static bool _initialized;
    /// <summary>
    /// Id of the file toast last shown. Duplicates are ignored only while the notification field
    /// above is also set.
    /// </summary>
    private static NotificationItem? _distributedFileNotification;
    private static int _distributedFileNotificationId;
    private static NotificationItem? _p2PConflictNotification;
    private static NotificationItem? _norsaFenNotification;
    /// <summary>
    /// Starts as Authing, but it is only read while a NorsaFen notification exists, because the
    /// duplicate check also requires one. OnClosed resets it to AuthUndefined.
    /// </summary>
    private static NorsaFenDialogType _norsaFenDialogType = NorsaFenDialogType.Authing;

    public static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        var svc = SmartShareService.Instance;
        svc.DistributedFileShowToast += OnDistributedFileShowToast;
        svc.DistributedFileP2PConflict += OnDistributedFileP2PConflict;
        svc.NorsaFenPermissionAuthenticationRequested += OnNorsaFenPermissionAuthenticationRequested;
        svc.NorsaFenPermissionAuthenticationCloseRequested += OnNorsaFenPermissionAuthenticationCloseRequested;
    }

    /// <summary>
    /// Returns true whenever the caller should stop. That covers two cases: the action was queued
    /// to the dispatcher, or the event was dropped because there is no application or its
    /// dispatcher is shutting down or has shut down. Returns false only on the UI thread itself.
    /// Unlike the clipboard handlers, this never lets a handler run on a background thread.
    /// </summary>
    private static bool SwitchToUiThreadOrDrop(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            _log.Warn("Distributed file notification ignored: UI dispatcher unavailable");
            return true;
        }

        if (dispatcher.CheckAccess())
        {
            return false;
        }

        dispatcher.BeginInvoke(action);
        return true;
    }

    private static void OnDistributedFileShowToast(DistributedFileToastRequest request)
    {
        if (SwitchToUiThreadOrDrop(() => OnDistributedFileShowToast(request))) return;
        // A repeated request with the same id is ignored while the toast is still tracked. A
        // different id shows a new toast without closing the current one, and the field then
        // tracks the newer one.
        if (_distributedFileNotification is not null && _distributedFileNotificationId == request.Id)
        {
            _log.Debug($"Distributed file notification already shown: id={request.Id}");
            return;
        }

        var notification = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = request.Title,
            Content = request.Content,
            Icon = GetDeviceIcon(request.DeviceType),
            RightButtonText = request.Id == 1
                ? GetResource("DistFile_Confirm")
                : GetResource("DistFile_GotIt"),
            TimeoutSeconds = request.Id == 1 ? 30 : 5,
            AutoCloseOnTimeout = false,
        };
        // The right button, the close button and the timeout all close the toast and report to the
        // service. They differ only in the response value: GotIt, Close or Timeout. The right
        // button reports GotIt even when its label is the confirm text.
        notification.RightButtonCommand = new RelayCommand(() =>
            RespondToDistributedFileNotification(
                notification,
                request,
                DistributedFileToastResponse.GotIt));
        notification.CloseCommand = new RelayCommand(() =>
            RespondToDistributedFileNotification(
                notification,
                request,
                DistributedFileToastResponse.Close));
        notification.OnTimeout = () =>
            RespondToDistributedFileNotification(
                notification,
                request,
                DistributedFileToastResponse.Timeout);
        // The reference check stops an older toast's close from clearing the field that now tracks
        // a newer one.
        notification.OnClosed = () =>
        {
            if (ReferenceEquals(_distributedFileNotification, notification))
                _distributedFileNotification = null;
        };
        _distributedFileNotification = notification;
        _distributedFileNotificationId = request.Id;

        NotificationService.Instance.Show(notification);
        _log.Info($"Distributed file notification shown: id={request.Id}, " +
                  $"device_type={request.DeviceType}");
    }

    private static void RespondToDistributedFileNotification(
        NotificationItem notification,
        DistributedFileToastRequest request,
        DistributedFileToastResponse response)
    {
        // Closes locally first, then sends the response without waiting. A failing send is only
        // logged.
        NotificationService.Instance.Close(notification);
        SendDistributedFileResponse(request, response);
    }

    private static void SendDistributedFileResponse(
        DistributedFileToastRequest request,
        DistributedFileToastResponse response)
    {
        RunSmartShareActionAsync(
            () => SmartShareService.Instance.SendDistributedFileToastResponseAsync(
                request.Id,
                response,
                request.DeviceId),
            $"DistributedFileToastResponse({response})");
    }

    private static void OnDistributedFileP2PConflict(DistributedFileP2PConflictRequest request)
    {
        if (SwitchToUiThreadOrDrop(() => OnDistributedFileP2PConflict(request))) return;
        // Only one conflict warning is tracked at a time. Later conflicts are ignored until
        // OnClosed clears the field.
        if (_p2PConflictNotification is not null)
        {
            _log.Debug("Distributed file P2P conflict notification already shown");
            return;
        }

        // Unlisted business types use the generic other-business label.
        var business = request.BusinessType switch
        {
            DistributedFileConflictBusinessType.LanviRa => GetResource("DistFile_BusinessLanviRa"),
            DistributedFileConflictBusinessType.CameraShare => GetResource("DistFile_BusinessCamera"),
            DistributedFileConflictBusinessType.NetCollab => GetResource("DistFile_BusinessNetCollab"),
            DistributedFileConflictBusinessType.ClipboardSync => GetResource("DistFile_BusinessClipboard"),
            DistributedFileConflictBusinessType.QuickDraw => GetResource("DistFile_BusinessQuickDraw"),
            _ => GetResource("DistFile_BusinessOther"),
        };

        var notification = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = string.Empty,
            Content = string.Format(
                GetResource("DistFile_ConflictContent"),
                request.DeviceName,
                business),
            Icon = "warning_blue.svg",
            TimeoutSeconds = 5,
        };
        notification.OnClosed = () =>
        {
            if (ReferenceEquals(_p2PConflictNotification, notification))
                _p2PConflictNotification = null;
        };
        _p2PConflictNotification = notification;

        NotificationService.Instance.Show(notification);
        _log.Info($"Distributed file P2P conflict notification shown: " +
                  $"device={AppLog.MaskMessage(request.DeviceName)}, " +
                  $"business={request.BusinessType}");
    }

    private static void OnNorsaFenPermissionAuthenticationRequested(
        NorsaFenPermissionAuthenticationRequest request)
    {
        if (SwitchToUiThreadOrDrop(() => OnNorsaFenPermissionAuthenticationRequested(request))) return;
        // A repeat of the same type is ignored while a dialog is tracked. AuthUndefined is the
        // exception: it always goes on to replace the current dialog.
        if (_norsaFenNotification is not null &&
            _norsaFenDialogType == request.Type &&
            request.Type != NorsaFenDialogType.AuthUndefined)
        {
            _log.Debug($"NorsaFen notification already shown: type={request.Type}");
            return;
        }

        // Any other request closes the current dialog before the new one is shown, so at most one
        // NorsaFen dialog is tracked.
        var previous = _norsaFenNotification;
        if (previous is not null)
            NotificationService.Instance.Close(previous);
        // Title, text, icon, button labels, timeout and action mode all come from the policy,
        // which receives GetResource for its string lookups.
        var presentation = NorsaFenNotificationPresentationPolicy.Resolve(
            request.Type,
            request.DeviceName,
            GetResource);

        var notification = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = presentation.Title,
            Content = presentation.Content,
            Icon = presentation.Icon,
            LeftButtonText = presentation.LeftButtonText,
            RightButtonText = presentation.RightButtonText,
            TimeoutSeconds = presentation.TimeoutSeconds,
        };

        // In Verify mode the left button starts access authentication, while the right button and
        // the close button both cancel it. Each of them closes the dialog before calling the
        // service.
        if (presentation.ActionMode == NorsaFenNotificationActionMode.Verify)
        {
            notification.RightButtonCommand = new RelayCommand(() =>
                CloseNorsaFenAndRun(
                    notification,
                    SmartShareService.Instance.CancelNorsaFenAuthenticationAsync,
                    "CancelNorsaFenAuthentication"));
            notification.LeftButtonCommand = new RelayCommand(() =>
                CloseNorsaFenAndRun(
                    notification,
                    SmartShareService.Instance.StartNorsaFenAccessAuthenticationAsync,
                    "StartNorsaFenAccessAuthentication"));
            notification.CloseCommand = new RelayCommand(() =>
                CloseNorsaFenAndRun(
                    notification,
                    SmartShareService.Instance.CancelNorsaFenAuthenticationAsync,
                    "CancelNorsaFenAuthentication"));
        }
        else
        {
            // In every other mode both commands only close the dialog and send nothing to the
            // service. LeftButtonCommand stays unset.
            notification.RightButtonCommand = new RelayCommand(() => NotificationService.Instance.Close(notification));
            notification.CloseCommand = new RelayCommand(() => NotificationService.Instance.Close(notification));
        }

        notification.OnClosed = () =>
        {
            // The reference check keeps a replaced dialog's close from clearing the state of the
            // dialog that replaced it.
            if (!ReferenceEquals(_norsaFenNotification, notification)) return;
            _norsaFenNotification = null;
            _norsaFenDialogType = NorsaFenDialogType.AuthUndefined;
        };
        _norsaFenNotification = notification;
        _norsaFenDialogType = request.Type;

        NotificationService.Instance.Show(notification);
        _log.Info($"NorsaFen notification shown: type={request.Type}, " +
                  $"device={AppLog.MaskMessage(request.DeviceName)}");
    }

    private static void OnNorsaFenPermissionAuthenticationCloseRequested(NorsaFenDialogType type)
    {
        if (SwitchToUiThreadOrDrop(() => OnNorsaFenPermissionAuthenticationCloseRequested(type))) return;
        // Whatever type the host asks to close, the current dialog is closed; the type is only
        // written to the log.
        var notification = _norsaFenNotification;
        if (notification is null)
        {
            _log.Debug($"NorsaFen close ignored because no notification is active: type={type}");
            return;
        }

        NotificationService.Instance.Close(notification);
        _log.Info($"NorsaFen notification closed by Host: type={type}");
    }

    private static void CloseNorsaFenAndRun(
        NotificationItem notification,
        Func<CancellationToken, Task<bool>> action,
        string operation)
    {
        // The dialog closes before the service call starts. The call receives
        // CancellationToken.None, so it cannot be cancelled from here.
        NotificationService.Instance.Close(notification);
        RunSmartShareActionAsync(
            () => action(CancellationToken.None),
            operation);
    }

    /// <summary>
    /// Returns null for any device type other than phone or pad, and Icon is then set to null.
    /// </summary>
    private static string? GetDeviceIcon(DistributedFileDeviceType deviceType)
    {
        return deviceType switch
        {
            DistributedFileDeviceType.Phone => "phone.svg",
            DistributedFileDeviceType.Pad => "pad.svg",
            _ => null
        };
    }

    private static string GetResource(string name)
    {
        // Looks up the named string in the Strings resources for Strings.Culture, or for the
        // current UI culture when that is null. A missing name yields an empty string rather than
        // null.
        return Resources.Strings.ResourceManager.GetString(name, Resources.Strings.Culture) ?? string.Empty;
    }

    private static void RunSmartShareActionAsync(
        Func<Task<bool>> action,
        string operation)
    {
        // The task is discarded. The core method below catches every exception, so no error
        // reaches the button or timeout handler.
        _ = RunSmartShareActionCoreAsync(action, operation);
    }

    private static async Task RunSmartShareActionCoreAsync(
        Func<Task<bool>> action,
        string operation)
    {
        try
        {
            // A false result is logged as a warning, just like a thrown exception; neither is
            // shown to the user.
            var handled = await action().ConfigureAwait(false);
            if (!handled)
                _log.Warn(operation + " returned false");
        }
        catch (Exception ex)
        {
            // Only the exception type name and a masked message reach the log.
            _log.Warn(operation + " failed: " + ex.GetType().Name + ": " + AppLog.MaskMessage(ex.Message));
        }
    }

    private sealed class DistributedFileNotificationServiceHelper
    {
    }
}
