/*
 * Turns SmartShare receive-task events into on-screen notifications and sends the user's accept,
 * reject and cancel choices back to the Host through SmartShareService. Each event handler
 * marshals onto the UI dispatcher, and most then find or create a per-task ReceiveContext in a
 * dictionary keyed by LanviRaTaskKey. They merge the incoming task data into that context and
 * redraw the single notification it owns. A context moves from an incoming prompt with Receive and
 * Reject buttons, through a progress notification, to either a success prompt or a terminal
 * message; the SucceededNotificationShown and IsTerminal flags stop later events from dragging it
 * back. A separate set of local cancel marks lets a later Host cancel or abort event be worded as
 * the user's own cancellation. Initialize must run before any event is seen, and Shutdown detaches
 * the handlers and clears all state.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

using CommunityToolkit.Mvvm.Input;

using RenroRix.ControlCenter.Converters;
using RenroRix.Interop;
using RenroRix.Logging;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.Notifications;

/// <summary>
/// Converts Host LanviRa receive events into toast notifications and sends local decisions back to the Host.
/// </summary>
public static class LanviRaReceiveNotificationService
{
    /// <summary>
    /// The log category comes from the empty nested type declared at the bottom of the class,
    /// because a static class cannot be used as a generic type argument.
    /// </summary>
    private static readonly AppLogger _log = AppLog.For<LanviRaReceiveNotificationHelper>();
    /// <summary>
    /// Holds one context per receive task. Entries are added by GetOrCreate or moved to a new key
    /// by a remap, and they leave only through CloseAndRemove or the bulk clears.
    /// </summary>
    private static readonly Dictionary<LanviRaTaskKey, ReceiveContext> _tasks = [];
    /// <summary>
    /// Holds keys the user asked to cancel locally. It is kept apart from _tasks so a mark can
    /// exist before any context does; GetOrCreate copies it into a new context's CancelRequested.
    /// </summary>
    private static readonly HashSet<LanviRaTaskKey> _localCancellationRequests = [];
    /// <summary>
    /// Shared association between an accepted incoming task key and the task the Host later reports
    /// as created. AcceptAsync registers entries and GetOrCreateForCreatedReceiveTask resolves
    /// them.
    /// </summary>
    private static readonly LanviRaReceiveTaskAssociation _taskAssociation = LanviRaReceiveTaskAssociation.Instance;
    /// <summary>
    /// Guards Initialize and Shutdown so that repeated calls neither subscribe twice nor
    /// unsubscribe twice.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Subscribes to SmartShare LanviRa receive events.
    /// </summary>
    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        // Set before subscribing so a second call returns early. Each += below must have a
        // matching -= in Shutdown.
        _initialized = true;
        var smartShare = SmartShareService.Instance;
        smartShare.LanviRaIncomingTaskArrived += OnIncomingTaskArrived;
        smartShare.LanviRaTransferTaskCreated += OnTaskCreated;
        smartShare.LanviRaTransferTaskStateChanged += OnTaskStateChanged;
        smartShare.LanviRaTransferTaskProgress += OnTaskProgress;
        smartShare.LanviRaTransferTaskSucceeded += OnTaskSucceeded;
        smartShare.LanviRaTransferTaskFailed += OnTaskFailed;
        smartShare.LanviRaTaskInfoUpdated += OnTaskInfoUpdated;
        smartShare.LanviRaCurrentTaskUpdated += OnCurrentTaskUpdated;
        smartShare.LanviRaNotStartedTaskRemoved += OnNotStartedTaskRemoved;
        smartShare.LanviRaDialogRequested += OnDialogRequested;
        smartShare.LanviRaHideAllTipsRequested += OnHideAllTipsRequested;
        _log.Info("LanviRa receive notification service initialized");
    }

    /// <summary>
    /// Unsubscribes from SmartShare LanviRa receive events.
    /// </summary>
    public static void Shutdown()
    {
        if (!_initialized)
        {
            return;
        }

        // Cleared first so a repeated Shutdown returns at the guard above.
        _initialized = false;
        var smartShare = SmartShareService.Instance;
        smartShare.LanviRaIncomingTaskArrived -= OnIncomingTaskArrived;
        smartShare.LanviRaTransferTaskCreated -= OnTaskCreated;
        smartShare.LanviRaTransferTaskStateChanged -= OnTaskStateChanged;
        smartShare.LanviRaTransferTaskProgress -= OnTaskProgress;
        smartShare.LanviRaTransferTaskSucceeded -= OnTaskSucceeded;
        smartShare.LanviRaTransferTaskFailed -= OnTaskFailed;
        smartShare.LanviRaTaskInfoUpdated -= OnTaskInfoUpdated;
        smartShare.LanviRaCurrentTaskUpdated -= OnCurrentTaskUpdated;
        smartShare.LanviRaNotStartedTaskRemoved -= OnNotStartedTaskRemoved;
        smartShare.LanviRaDialogRequested -= OnDialogRequested;
        smartShare.LanviRaHideAllTipsRequested -= OnHideAllTipsRequested;
        // State cleanup runs on the dispatcher, where the handlers that fill _tasks also run. If
        // BeginInvoke queues it, the log line below is written before the notifications are
        // actually closed.
        RunOnUiThread(() =>
        {
            foreach (var context in _tasks.Values)
            {
                if (context.Notification is not null)
                {
                    NotificationService.Instance.Close(context.Notification);
                }
            }

            _tasks.Clear();
            _localCancellationRequests.Clear();
            _taskAssociation.Clear();
        });
        _log.Info("LanviRa receive notification service shutdown");
    }

    /// <summary>
    /// Marks a receive task as locally cancelled so the Host cancel event can update the original notification.
    /// </summary>
    /// <param name="key">Receive task identity.</param>
    public static void MarkLocalCancellation(LanviRaTaskKey key)
    {
        // Same validity rule as IsValid: a task id of 0 or below, or a blank device id, makes this
        // call a no-op.
        if (key.TaskId <= 0 || string.IsNullOrWhiteSpace(key.DeviceId))
        {
            return;
        }

        // The mark goes into the set as well as onto any existing context. A context created later
        // by GetOrCreate therefore starts with CancelRequested already true.
        RunOnUiThread(() =>
        {
            _localCancellationRequests.Add(key);
            if (_tasks.TryGetValue(key, out var context))
            {
                context.CancelRequested = true;
            }
        });
    }

    /// <summary>
    /// Clears a stale local cancellation mark after the cancel request cannot be confirmed.
    /// </summary>
    /// <param name="key">Receive task identity.</param>
    public static void ClearLocalCancellation(LanviRaTaskKey key)
    {
        if (key.TaskId <= 0 || string.IsNullOrWhiteSpace(key.DeviceId))
        {
            return;
        }

        // Undoes MarkLocalCancellation on both the set and the context. After this, a later
        // Cancelled or Aborted state is worded as the sender's action or an interruption, not as
        // the user's cancel.
        RunOnUiThread(() =>
        {
            _localCancellationRequests.Remove(key);
            if (_tasks.TryGetValue(key, out var context))
            {
                context.CancelRequested = false;
            }
        });
    }

    /// <summary>
    /// Either source is enough: the set covers keys that have no context yet, and the context flag
    /// covers keys that CancelAsync has marked directly.
    /// </summary>
    internal static bool IsLocalCancellation(LanviRaTaskKey key)
    {
        return _localCancellationRequests.Contains(key) ||
               _tasks.TryGetValue(key, out var context) && context.CancelRequested;
    }

    private static void OnIncomingTaskArrived(object? sender, LanviRaIncomingTaskEventArgs e)
    {
        RunOnUiThread(() =>
        {
            // The event's task is forced to the Receive direction instead of being dropped. Other
            // handlers ignore tasks whose TaskType is not Receive.
            var task = EnsureReceiveDirection(e.Task);
            if (!IsValid(task))
            {
                _log.Warn($"Ignored invalid incoming LanviRa task: taskId={task.TaskId}, deviceId={AppLog.MaskDeviceId(task.DeviceId)}");
                return;
            }

            // A new request for this key starts with no local cancel mark. Any success
            // notifications the policy selects for this key are closed before the prompt appears.
            _localCancellationRequests.Remove(task.Key);
            CloseSucceededNotificationsForNewTask(task.Key);
            var context = GetOrCreate(task);
            // Event device data fills the gaps. The event's device name wins over the task's,
            // while the task's non-zero DeviceType wins over the device's. FoundByLyra is true if
            // any of the three flags is true.
            context.Task = task with
            {
                DeviceName = FirstNotEmpty(e.Device.Name, task.DeviceName),
                DeviceType = task.DeviceType != 0 ? task.DeviceType : e.Device.DeviceType,
                FoundByLyra = task.FoundByLyra || e.Device.FoundByLyraBroadcast || e.Device.FoundByLyraService
            };
            // These flags are reset so an existing context for this key is treated as a fresh
            // request awaiting the user's choice. SucceededNotificationShown is not reset here.
            context.AwaitingDecision = true;
            context.CancelRequested = false;
            context.IsTerminal = false;
            ShowIncoming(context);
            _log.Info($"LanviRa receive request shown: taskId={task.TaskId}, deviceId={AppLog.MaskDeviceId(task.DeviceId)}, fileCount={task.FileCount}");
        });
    }

    private static void OnTaskCreated(object? sender, LanviRaTaskCreatedEventArgs e)
    {
        // Enrichment and filtering run on the event's thread. Only Receive tasks that pass IsValid
        // are queued for ApplyCreatedTask.
        var task = EnrichTaskFromKnownDevice(e.Task);
        if (task.TaskType != LanviRaTaskType.Receive || !IsValid(task))
        {
            return;
        }

        RunOnUiThread(() =>
        {
            ApplyCreatedTask(task, true);
        });
    }

    /// <summary>
    /// Shared by OnTaskCreated and OnCurrentTaskUpdated. It resolves the context, which may be
    /// remapped from an accepted incoming task, merges the new data, and shows progress unless the
    /// prompt still awaits a decision or the success prompt is already up.
    /// </summary>
    private static void ApplyCreatedTask(LanviRaTaskInfo task, bool closeSucceeded)
    {
        // Enriched again because OnCurrentTaskUpdated passes its task in without enrichment.
        task = EnrichTaskFromKnownDevice(task);
        if (closeSucceeded)
        {
            CloseSucceededNotificationsForNewTask(task.Key);
        }

        var context = GetOrCreateForCreatedReceiveTask(task);
        context.Task = MergeTask(context.Task, task);
        if (!context.AwaitingDecision && !context.SucceededNotificationShown)
        {
            ShowReceiving(context);
        }
    }

    /// <summary>
    /// Fills device name, type and the Lyra flag from the SmartShare known-device record. Unlike
    /// OnIncomingTaskArrived, the task's own name wins here. An unknown device returns the task
    /// unchanged.
    /// </summary>
    private static LanviRaTaskInfo EnrichTaskFromKnownDevice(LanviRaTaskInfo task)
    {
        var knownDevice = SmartShareService.Instance.GetKnownLanviRaDevice(task.DeviceId);
        if (knownDevice is null)
        {
            return task;
        }

        return task with
        {
            DeviceName = FirstNotEmpty(task.DeviceName, knownDevice.Name),
            DeviceType = task.DeviceType != 0 ? task.DeviceType : knownDevice.DeviceType,
            FoundByLyra = task.FoundByLyra || knownDevice.FoundByLyraBroadcast || knownDevice.FoundByLyraService
        };
    }

    private static void OnTaskStateChanged(object? sender, LanviRaTaskStateChangedEventArgs e)
    {
        if (e.TaskType != LanviRaTaskType.Receive || e.Key.TaskId <= 0)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            // State events carry only a key, so GetOrCreate builds a bare Receive task when no
            // context exists yet. An existing context keeps its richer task.
            var context = GetOrCreate(new LanviRaTaskInfo
            {
                DeviceId = e.Key.DeviceId,
                TaskId = e.Key.TaskId,
                TaskType = LanviRaTaskType.Receive
            });
            // Once a success or terminal notification is shown, later state events cannot replace
            // it.
            if (context.SucceededNotificationShown || context.IsTerminal)
            {
                return;
            }

            // Any state event means the Host has moved past the accept/reject prompt.
            context.AwaitingDecision = false;
            switch (e.State)
            {
                case LanviRaTaskState.WaitInQueue:
                case LanviRaTaskState.CreatingAccessPoint:
                    ShowReceiving(context);
                    break;
                case LanviRaTaskState.WaitReceive:
                case LanviRaTaskState.Connecting:
                    ShowReceiving(context);
                    break;
                case LanviRaTaskState.FileReceiving:
                case LanviRaTaskState.FileSending:
                    ShowReceiving(context);
                    break;
                // Done shows success only when the policy accepts the context's task. Otherwise no
                // case matches, and only AwaitingDecision has changed.
                case LanviRaTaskState.Done when LanviRaReceiveNotificationPolicy.CanShowSucceededFromState(context.Task):
                    ShowSucceeded(context);
                    break;
                // The wording depends on the local mark. For example, CancelRequested true gives
                // the receive-cancelled text, while false reports that the sender cancelled.
                case LanviRaTaskState.Cancelled:
                case LanviRaTaskState.ConnectDeviceCancelled:
                    ShowTerminal(context, context.CancelRequested
                        ? Strings.LanviRa_ReceiveCancelled
                        : Strings.LanviRa_SenderCancelledTransfer);
                    break;
                case LanviRaTaskState.Timeout:
                    ShowTerminal(context, LanviRaErrorDescription.ConnectionTimeout);
                    break;
                // Aborted follows the same rule, except that without a local cancel the text
                // reports an interrupted receive.
                case LanviRaTaskState.Aborted:
                    ShowTerminal(context, context.CancelRequested
                        ? Strings.LanviRa_ReceiveCancelled
                        : Strings.LanviRa_ReceiveInterrupted);
                    break;
                case LanviRaTaskState.Rejected:
                    ShowTerminal(context, Strings.LanviRa_ReceiveRequestRejected);
                    break;
                case LanviRaTaskState.Failed:
                    break;
            }
        });
    }

    private static void OnTaskProgress(object? sender, LanviRaTaskProgressEventArgs e)
    {
        if (e.TaskType != LanviRaTaskType.Receive || e.Key.TaskId <= 0)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            var context = GetOrCreate(new LanviRaTaskInfo
            {
                DeviceId = e.Key.DeviceId,
                TaskId = e.Key.TaskId,
                TaskType = LanviRaTaskType.Receive
            });
            if (context.SucceededNotificationShown || context.IsTerminal)
            {
                return;
            }

            context.AwaitingDecision = false;
            // ShowReceiving makes sure a progress-type notification is shown, replacing an
            // incoming prompt if necessary, before its values are set below.
            ShowReceiving(context);
            // Progress is pushed only when the Host reports a positive total. For example, 512 of
            // 2048 gives 25, and a current value outside 0..total is clamped into 0..100.
            if (context.Notification is not null && e.TotalProgress > 0)
            {
                double percent = Math.Clamp(e.CurrentProgress * 100.0 / e.TotalProgress, 0, 100);
                NotificationService.Instance.Update(context.Notification, item =>
                {
                    item.ProgressMaximum = 100;
                    item.ProgressValue = percent;
                    item.ProgressText = TransferProgressTextFormatter.Format(e.TotalProgress, e.CurrentProgress);
                });
            }
        });
    }

    private static void OnTaskSucceeded(object? sender, LanviRaTaskSucceededEventArgs e)
    {
        if (e.Task.TaskType != LanviRaTaskType.Receive || !IsValid(e.Task))
        {
            return;
        }

        RunOnUiThread(() =>
        {
            // An existing context is reused and the event's data is merged in. ShowSucceeded
            // consults LanviRaReceiveNotificationPolicy.ShouldShowSucceeded with the already-shown
            // flag before drawing anything.
            var context = GetOrCreate(e.Task);
            context.Task = MergeTask(context.Task, e.Task);
            ShowSucceeded(context);
        });
    }

    private static void OnTaskFailed(object? sender, LanviRaTaskFailedEventArgs e)
    {
        if (!e.IsReceive || e.Key.TaskId <= 0)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            var context = GetOrCreate(new LanviRaTaskInfo
            {
                DeviceId = e.Key.DeviceId,
                TaskId = e.Key.TaskId,
                TaskType = LanviRaTaskType.Receive
            });
            // Only a shown success blocks this handler, not IsTerminal. A failure can therefore
            // replace an earlier terminal message.
            if (context.SucceededNotificationShown)
            {
                return;
            }

            // A user-requested cancel is reported as cancelled whatever the error code is.
            // Otherwise the error is described using the device name, or the fallback device
            // string when the name is blank.
            var message = context.CancelRequested
                ? Strings.LanviRa_ReceiveCancelled
                : LanviRaErrorDescription.DescribeReceiveTaskError(e.Error, GetDeviceName(context.Task));
            ShowTerminal(context, message);
        });
    }

    private static void OnTaskInfoUpdated(object? sender, LanviRaTaskInfoUpdatedEventArgs e)
    {
        RunOnUiThread(() =>
        {
            // Only tasks already tracked are updated. A zero file count or a blank path keeps the
            // stored value.
            if (!_tasks.TryGetValue(e.Key, out var context))
            {
                return;
            }

            context.Task = context.Task with
            {
                FileCount = e.FileCount > 0 ? e.FileCount : context.Task.FileCount,
                FilePath = FirstNotEmpty(e.FilePath, context.Task.FilePath)
            };
            if (context.SucceededNotificationShown)
            {
                return;
            }

            // Redraws whichever notification matches the context's phase, so the new file count
            // reaches the title.
            if (context.AwaitingDecision)
            {
                ShowIncoming(context);
            }
            else
            {
                ShowReceiving(context);
            }
        });
    }

    private static void OnCurrentTaskUpdated(object? sender, LanviRaCurrentTaskUpdatedEventArgs e)
    {
        if (e.Task.TaskType != LanviRaTaskType.Receive || !IsValid(e.Task))
        {
            return;
        }

        RunOnUiThread(() =>
        {
            // Catches up on a receive task that is already running but unknown here. Tracked keys
            // are left alone; otherwise the task is created as OnTaskCreated would create it, and
            // its current state is replayed.
            if (_tasks.ContainsKey(e.Task.Key))
            {
                return;
            }

            ApplyCreatedTask(e.Task, true);
            // Called while already on the dispatcher, so its own RunOnUiThread runs inline and
            // sees the context just created.
            OnTaskStateChanged(
                sender,
                new LanviRaTaskStateChangedEventArgs(e.Task.Key, e.State, e.Task.TaskType));
        });
    }

    private static void OnNotStartedTaskRemoved(object? sender, LanviRaNotStartedTaskRemovedEventArgs e)
    {
        RunOnUiThread(() =>
        {
            // The device may appear in task keys under its string DeviceId or its numeric Id, so
            // both forms are matched.
            HashSet<string> ids =
            [
                e.Device.DeviceId,
                e.Device.Id.ToString()
            ];
            // Only prompts still awaiting a decision are closed. The keys are copied with ToArray
            // because CloseAndRemove removes entries from _tasks during the loop.
            foreach (var key in _tasks
                         .Where(pair => pair.Value.AwaitingDecision && ids.Contains(pair.Key.DeviceId))
                         .Select(pair => pair.Key)
                         .ToArray())
            {
                CloseAndRemove(key);
            }
        });
    }

    private static void OnDialogRequested(object? sender, LanviRaDialogRequestedEventArgs e)
    {
        RunOnUiThread(() =>
        {
            // NoWifi gets a prompt whose right button asks the Host to open the Miracast settings.
            // The left Cancel button has no command.
            if (e.DialogType == LanviRaDialogType.NoWifi)
            {
                NotificationService.Instance.ShowPrompt(
                    Strings.LanviRa_ProductName,
                    LanviRaErrorDescription.DescribeDialogError(e.DialogType) ?? LanviRaErrorDescription.TransferFailed,
                    "lanvira_normal.svg",
                    Strings.LanviRa_Cancel,
                    leftButtonCommand: null,
                    rightButtonText: Strings.LanviRa_GoToSettings,
                    rightButtonCommand: () => RunHostActionAsync(
                        SmartShareService.Instance.OpenLanviRaMiracastSettingsAsync,
                        "OpenLanviRaMiracastSettings"));
                return;
            }

            // FilePathNotExist has its own message, and other types use DescribeDialogError. A
            // null description becomes empty, which makes the check below skip the prompt.
            var message = e.DialogType == LanviRaDialogType.FilePathNotExist
                ? Strings.LanviRa_ReceiveFolderUnavailable
                : LanviRaErrorDescription.DescribeDialogError(e.DialogType) ?? string.Empty;
            if (message.Length == 0)
            {
                return;
            }

            NotificationService.Instance.ShowPrompt(
                Strings.LanviRa_ProductName,
                message,
                "lanvira_normal.svg",
                timeoutSeconds: 5);
        });
    }

    /// <summary>
    /// Closes and forgets every tracked notification. Unlike Shutdown, it keeps the local
    /// cancellation set and stays subscribed.
    /// </summary>
    private static void OnHideAllTipsRequested(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            foreach (var context in _tasks.Values)
            {
                if (context.Notification is not null)
                {
                    NotificationService.Instance.Close(context.Notification);
                }
            }

            _tasks.Clear();
            _taskAssociation.Clear();
        });
    }

    /// <summary>
    /// The three title helpers share the file category from Classify and the count from
    /// GetFileCount. They differ only in the phase wording: incoming, receiving or success.
    /// </summary>
    private static string GetReceiveNotificationTitle(LanviRaTaskInfo task)
    {
        return LanviRaFileCategoryHelper.GetReceiveTitle(
            LanviRaFileCategoryHelper.Classify(task.Files),
            GetFileCount(task));
    }

    private static string GetReceivingNotificationTitle(LanviRaTaskInfo task)
    {
        return LanviRaFileCategoryHelper.GetReceivingTitle(
            LanviRaFileCategoryHelper.Classify(task.Files),
            GetFileCount(task));
    }

    private static string GetReceiveSuccessTitle(LanviRaTaskInfo task)
    {
        return LanviRaFileCategoryHelper.GetSuccessTitle(
            LanviRaFileCategoryHelper.Classify(task.Files),
            Math.Max(1, GetFileCount(task)));
    }

    /// <summary>
    /// Builds the accept/reject prompt, where closing it counts as a reject. After 30 seconds
    /// without a choice, the context is dropped locally through CloseAndRemove without any call to
    /// the Host.
    /// </summary>
    private static void ShowIncoming(ReceiveContext context)
    {
        context.IsReceivingNotification = false;
        var task = context.Task;
        // The button commands capture the key of the task snapshot taken above. OnTimeout reads
        // context.Task when it fires, so it uses whatever key the context holds at that time.
        var next = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = GetReceiveNotificationTitle(task),
            Content = string.Format(Strings.LanviRa_ReceiveNotificationContent, GetDeviceName(task)),
            LeftButtonText = Strings.LanviRa_Receive,
            LeftButtonCommand = new RelayCommand(() => _ = AcceptAsync(task.Key)),
            RightButtonText = Strings.LanviRa_Reject,
            RightButtonCommand = new RelayCommand(() => _ = RejectAsync(task.Key)),
            CloseCommand = new RelayCommand(() => _ = RejectAsync(task.Key)),
            TimeoutSeconds = 30,
            OnTimeout = () => CloseAndRemove(context.Task.Key),
            PauseOnHover = true
        }.WithReceiveVisual(task);
        ReplaceNotification(context, next);
    }

    /// <summary>
    /// A visible progress notification with the same cancel-button mode is updated in place,
    /// refreshing only the title and icons. Anything else is replaced by a new progress item, for
    /// example the incoming prompt, or a progress item whose Cancel button must appear or
    /// disappear.
    /// </summary>
    private static void ShowReceiving(ReceiveContext context, bool allowCancel = true)
    {
        var task = context.Task;
        if (context.Notification is not null && NotificationService.Instance.IsVisible(context.Notification))
        {
            if (context.IsReceivingNotification && context.ReceivingCanCancel == allowCancel)
            {
                NotificationService.Instance.Update(context.Notification, item =>
                {
                    item.Title = GetReceivingNotificationTitle(task);
                    ApplyReceiveVisual(item, task);
                });
                return;
            }

            ReplaceNotification(context, CreateReceivingNotification(context, allowCancel));
        }
        else
        {
            ReplaceNotification(context, CreateReceivingNotification(context, allowCancel));
        }

        // Recorded after drawing so the next call can choose between an in-place update and a
        // replacement.
        context.IsReceivingNotification = true;
        context.ReceivingCanCancel = allowCancel;
    }

    /// <summary>
    /// When replacing a progress notification, for example to toggle the Cancel button, the current
    /// progress value and text are carried over so the bar does not reset. From any other
    /// notification it starts at 0.
    /// </summary>
    private static NotificationItem CreateReceivingNotification(ReceiveContext context, bool allowCancel)
    {
        var task = context.Task;
        return new NotificationItem
        {
            Type = NotificationType.Progress,
            Title = GetReceivingNotificationTitle(task),
            Content = null,
            ShowProgress = true,
            ProgressMaximum = 100,
            ProgressValue = context.IsReceivingNotification ? context.Notification?.ProgressValue ?? 0 : 0,
            ProgressText = context.IsReceivingNotification ? context.Notification?.ProgressText : null,
            LeftButtonText = allowCancel ? Strings.LanviRa_CancelReceive : null,
            LeftButtonCommand = allowCancel ? new RelayCommand(() => _ = CancelAsync(task.Key)) : null,
            PauseOnHover = true
        }.WithReceiveVisual(task);
    }

    private static void ShowSucceeded(ReceiveContext context)
    {
        if (!LanviRaReceiveNotificationPolicy.ShouldShowSucceeded(context.SucceededNotificationShown))
        {
            return;
        }

        context.SucceededNotificationShown = true;
        context.IsReceivingNotification = false;
        // The folder and file are captured now, so the buttons keep using these values even if
        // context.Task changes later.
        var folder = context.Task.ReceiveDirectory;
        // Exactly one file is selected in the opened folder and gets a View file button. With more
        // than one, the folder opens with no selection and View file is hidden. For example,
        // FileCount 3 gives hasMultipleFiles true and an empty fileToSelect.
        var fileToSelect = GetFileCount(context.Task) == 1
            ? context.Task.ReceiveFilePath
            : string.Empty;
        var hasMultipleFiles = GetFileCount(context.Task) > 1;
        var next = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = GetReceiveSuccessTitle(context.Task),
            Content = string.Format(Strings.LanviRa_ReceiveSuccessContent, GetDeviceName(context.Task)),
            RightButtonText = Strings.LanviRa_OpenFolder,
            RightButtonCommand = new RelayCommand(() => ReceiveDirectoryExplorer.Open(
                folder,
                fileToSelect,
                ReportReceiveFolderFailure)),
            LeftButtonText = hasMultipleFiles ? null : Strings.LanviRa_ViewFile,
            LeftButtonCommand = hasMultipleFiles
                ? null
                : new RelayCommand(() => RunHostActionAsync(
                    SmartShareService.Instance.ExecuteLastReceivedLanviRaFileAsync,
                    "ExecuteLastReceivedLanviRaFile")),
            TimeoutSeconds = 30,
            PauseOnHover = true,
            OnTimeout = () => CloseAndRemove(context.Task.Key)
        }.WithReceiveVisual(context.Task);
        ReplaceNotification(context, next);
        // The flags and the association are cleared after drawing. The success prompt stays until
        // its 30-second timeout, or until CloseSucceededNotificationsForNewTask selects it for a
        // newer task.
        context.AwaitingDecision = false;
        context.CancelRequested = false;
        _taskAssociation.Remove(context.Task.Key);
    }

    /// <summary>
    /// Receives the error code from ReceiveDirectoryExplorer.Open's failure callback and only logs
    /// it. The user is not shown anything.
    /// </summary>
    private static void ReportReceiveFolderFailure(int error)
    {
        _log.Warn($"Open received LanviRa folder failed: HRESULT={error}");
    }

    /// <summary>
    /// Shows an 8-second message and marks the context terminal, so state and progress events stop
    /// redrawing it. The context itself is removed only when the message times out.
    /// </summary>
    private static void ShowTerminal(ReceiveContext context, string message)
    {
        context.IsTerminal = true;
        context.IsReceivingNotification = false;
        var next = new NotificationItem
        {
            Type = NotificationType.Prompt,
            Title = Strings.LanviRa_LanviRaTitle,
            Content = message,
            TimeoutSeconds = 8,
            PauseOnHover = true,
            OnTimeout = () => CloseAndRemove(context.Task.Key)
        }.WithReceiveVisual(context.Task);
        ReplaceNotification(context, next);
        context.AwaitingDecision = false;
        _taskAssociation.Remove(context.Task.Key);
    }

    /// <summary>
    /// The accepted key is registered with the association before the Host call, so a task later
    /// created under another key can be mapped back to this context. Progress is shown without
    /// Cancel while the request is pending.
    /// </summary>
    private static async Task AcceptAsync(LanviRaTaskKey key)
    {
        if (!_tasks.TryGetValue(key, out var context))
        {
            return;
        }

        context.AwaitingDecision = false;
        _taskAssociation.RegisterAcceptedSource(key);
        LanviRaTransferSessionStore.Instance.MarkReceiving(key, Strings.LanviRa_ReceiveRequestPending);
        ShowReceiving(context, allowCancel: false);
        try
        {
            var task = context.Task;
            // The Host receives the nonce and channel carried over from the incoming task. A
            // non-ok reply and an exception both end in the same terminal failure message.
            var result = await SmartShareService.Instance.ReceiveLanviRaTaskAsync(
                task.TaskId,
                task.DeviceId,
                task.FileCount,
                task.Nounce,
                task.Channel);
            if (!SmartShareProtocol.ParseOkResult(result))
            {
                ShowTerminal(context, Strings.LanviRa_ReceiveRequestFailed);
                _log.Warn($"ReceiveLanviRaTask rejected: taskId={task.TaskId}, deviceId={AppLog.MaskDeviceId(task.DeviceId)}");
                return;
            }

            // The notification gains its Cancel button only after an ok reply.
            LanviRaTransferSessionStore.Instance.MarkReceiving(key, Strings.LanviRa_Connecting);
            ShowReceiving(context);
        }
        catch (Exception ex)
        {
            ShowTerminal(context, Strings.LanviRa_ReceiveRequestFailed);
            _log.Warn($"ReceiveLanviRaTask failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    /// <summary>
    /// The context and its notification are removed before the Host is asked, so the prompt
    /// disappears at once. The Host's answer is only logged and restores nothing.
    /// </summary>
    private static async Task RejectAsync(LanviRaTaskKey key)
    {
        if (!_tasks.TryGetValue(key, out var context))
        {
            return;
        }

        context.AwaitingDecision = false;
        LanviRaTransferSessionStore.Instance.Remove(key);
        CloseAndRemove(key);
        try
        {
            // The context is still usable after CloseAndRemove because it was taken from the
            // dictionary above.
            var result = await SmartShareService.Instance.RejectLanviRaTaskAsync(
                context.Task.TaskId,
                context.Task.DeviceId);
            if (!SmartShareProtocol.ParseOkResult(result))
            {
                _log.Warn($"RejectLanviRaTask rejected by Host: taskId={context.Task.TaskId}, deviceId={AppLog.MaskDeviceId(context.Task.DeviceId)}");
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"RejectLanviRaTask failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    /// <summary>
    /// A second click while a cancel is pending returns early through CancelRequested. The marks
    /// are set before the Host call, so a cancel event arriving meanwhile is worded as the user's
    /// cancel. If the Host does not confirm, the marks are cleared and the Cancel button comes
    /// back.
    /// </summary>
    private static async Task CancelAsync(LanviRaTaskKey key)
    {
        if (!_tasks.TryGetValue(key, out var context) || context.CancelRequested)
        {
            return;
        }

        context.CancelRequested = true;
        MarkLocalCancellation(key);
        LanviRaTransferSessionStore.Instance.MarkCancelling(key);
        ShowReceiving(context, allowCancel: false);
        try
        {
            var result = await SmartShareService.Instance.CancelLanviRaTaskAsync(
                context.Task.DeviceId,
                context.Task.TaskId,
                false);
            if (!SmartShareProtocol.ParseOkResult(result))
            {
                ClearLocalCancellation(key);
                LanviRaTransferSessionStore.Instance.MarkCancelFailed(key);
                ShowReceiving(context);
            }
        }
        catch (Exception ex)
        {
            ClearLocalCancellation(key);
            LanviRaTransferSessionStore.Instance.MarkCancelFailed(key);
            ShowReceiving(context);
            _log.Warn($"Cancel receive task failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    /// <summary>
    /// Wraps Host calls behind notification buttons. It passes CancellationToken.None and only logs
    /// a non-ok reply or an exception, so no failure propagates to the button.
    /// </summary>
    private static async Task RunHostActionAsync(
        Func<CancellationToken, Task<string>> action,
        string operation)
    {
        try
        {
            var result = await action(CancellationToken.None);
            if (!SmartShareProtocol.ParseOkResult(result))
            {
                _log.Warn($"{operation} returned non-ok response");
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"{operation} failed: {ex.GetType().Name}: {AppLog.MaskMessage(ex.Message)}");
        }
    }

    /// <summary>
    /// Returns an existing context unchanged and ignores the passed task. A new context starts with
    /// the given task and inherits any pending local cancel mark.
    /// </summary>
    private static ReceiveContext GetOrCreate(LanviRaTaskInfo task)
    {
        if (_tasks.TryGetValue(task.Key, out var existing))
        {
            return existing;
        }

        var created = new ReceiveContext
        {
            Task = task,
            CancelRequested = _localCancellationRequests.Contains(task.Key)
        };
        _tasks[task.Key] = created;
        return created;
    }

    /// <summary>
    /// A created task whose key is already tracked reuses that context. Otherwise, if the
    /// association links it to an accepted incoming task, that context moves to the new key with
    /// its notification intact, and the old association entry is dropped. With no link, a new
    /// context is created.
    /// </summary>
    private static ReceiveContext GetOrCreateForCreatedReceiveTask(LanviRaTaskInfo task)
    {
        if (_tasks.TryGetValue(task.Key, out var existing))
        {
            return existing;
        }

        // Remove both detaches the context from the source key and returns it. If the source key
        // is no longer tracked, for example because its prompt timed out, the code falls through
        // to GetOrCreate.
        if (_taskAssociation.TryResolveCreatedTask(task, out var sourceKey) &&
            _tasks.Remove(sourceKey, out var accepted))
        {
            accepted.Task = MergeTask(accepted.Task, task);
            accepted.AwaitingDecision = false;
            _tasks[task.Key] = accepted;
            _taskAssociation.Remove(sourceKey);
            _log.Info($"LanviRa receive context remapped: sourceTaskId={sourceKey.TaskId}, " +
                $"taskId={task.TaskId}, deviceId={AppLog.MaskDeviceId(task.DeviceId)}");
            return accepted;
        }

        return GetOrCreate(task);
    }

    private static void CloseSucceededNotificationsForNewTask(LanviRaTaskKey newTaskKey)
    {
        // The policy receives each tracked key with its success flag and picks which succeeded
        // contexts to drop for the new key.
        foreach (var staleTaskKey in LanviRaReceiveNotificationPolicy.SelectSucceededTaskKeysForNewTask(
                     _tasks.Select(pair => (Key: pair.Key, IsSucceeded: pair.Value.SucceededNotificationShown)),
                     newTaskKey))
        {
            CloseAndRemove(staleTaskKey);
        }
    }

    /// <summary>
    /// A visible item is swapped in place through ReplaceWithoutFlicker, and context.Notification
    /// keeps its original reference. Otherwise the new item is shown and its returned handle is
    /// stored.
    /// </summary>
    private static void ReplaceNotification(ReceiveContext context, NotificationItem next)
    {
        if (context.Notification is not null && NotificationService.Instance.IsVisible(context.Notification))
        {
            NotificationService.Instance.ReplaceWithoutFlicker(context.Notification, next);
        }
        else
        {
            context.Notification = NotificationService.Instance.Show(next);
        }
    }

    /// <summary>
    /// Drops the context, its local cancel mark and its association entry, then closes the
    /// notification. An untracked key does nothing, so timeouts and handlers may call this again.
    /// </summary>
    private static void CloseAndRemove(LanviRaTaskKey key)
    {
        if (!_tasks.Remove(key, out var context))
        {
            return;
        }

        _localCancellationRequests.Remove(key);
        _taskAssociation.Remove(key);
        if (context.Notification is not null)
        {
            NotificationService.Instance.Close(context.Notification);
        }
    }

    private static LanviRaTaskInfo EnsureReceiveDirection(LanviRaTaskInfo task)
    {
        return task.TaskType == LanviRaTaskType.Receive
            ? task
            : task with { TaskType = LanviRaTaskType.Receive };
    }

    /// <summary>
    /// Update values win when present. A blank string, zero number, non-positive count or size, or
    /// empty file list falls back to the current value, and FoundByLyra stays true once set. For
    /// example, current FileCount 4 and update 0 give 4. The key and TaskType come from update.
    /// </summary>
    private static LanviRaTaskInfo MergeTask(LanviRaTaskInfo current, LanviRaTaskInfo update)
    {
        return update with
        {
            DeviceName = FirstNotEmpty(update.DeviceName, current.DeviceName),
            FilePath = FirstNotEmpty(update.FilePath, current.FilePath),
            ReceiveDirectory = FirstNotEmpty(update.ReceiveDirectory, current.ReceiveDirectory),
            ReceiveFilePath = FirstNotEmpty(update.ReceiveFilePath, current.ReceiveFilePath),
            FileCount = update.FileCount > 0 ? update.FileCount : current.FileCount,
            DeviceType = update.DeviceType != 0 ? update.DeviceType : current.DeviceType,
            Nounce = update.Nounce != 0 ? update.Nounce : current.Nounce,
            Channel = update.Channel != 0 ? update.Channel : current.Channel,
            FilesTotalSize = update.FilesTotalSize > 0 ? update.FilesTotalSize : current.FilesTotalSize,
            Files = update.Files.Count > 0 ? update.Files : current.Files,
            ThumbnailPath = FirstNotEmpty(update.ThumbnailPath, current.ThumbnailPath),
            FoundByLyra = update.FoundByLyra || current.FoundByLyra
        };
    }

    /// <summary>
    /// A usable task needs a positive id and a non-blank device id.
    /// </summary>
    private static bool IsValid(LanviRaTaskInfo task)
    {
        return task.TaskId > 0 && !string.IsNullOrWhiteSpace(task.DeviceId);
    }

    /// <summary>
    /// Prefers the Host's FileCount, falls back to the length of the file list, and returns at
    /// least 1. For example, FileCount 0 with an empty list gives 1.
    /// </summary>
    private static int GetFileCount(LanviRaTaskInfo task)
    {
        return Math.Max(1, task.FileCount > 0 ? task.FileCount : task.Files.Count);
    }

    private static string GetDeviceName(LanviRaTaskInfo task)
    {
        return FirstNotEmpty(task.DeviceName, Strings.LanviRa_DeviceFallback);
    }

    private static string DescribeFiles(LanviRaTaskInfo task)
    {
        var fileCount = GetFileCount(task);
        if (fileCount == 1)
        {
            var fileName = task.Files.FirstOrDefault()?.FileName;
            if (string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(task.FilePath))
            {
                try
                {
                    fileName = Path.GetFileName(task.FilePath);
                }
                catch
                {
                    fileName = string.Empty;
                }
            }

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return task.FilesTotalSize > 0
                    ? string.Format(Strings.LanviRa_FileDescriptionWithSize, fileName, FormatBytes(task.FilesTotalSize))
                    : fileName;
            }
        }

        return task.FilesTotalSize > 0
            ? string.Format(Strings.LanviRa_FileCountWithSize, fileCount, FormatBytes(task.FilesTotalSize))
            : string.Format(Strings.LanviRa_FileCount, fileCount);
    }

    private static string FormatBytes(long bytes)
    {
        const long KiB = 1024;
        const long MiB = KiB * 1024;
        const long GiB = MiB * 1024;
        if (bytes < KiB)
        {
            return $"{bytes} B";
        }

        if (bytes < MiB)
        {
            return $"{bytes / (double)KiB:0.##} KB";
        }

        if (bytes < GiB)
        {
            return $"{bytes / (double)MiB:0.##} MB";
        }

        return $"{bytes / (double)GiB:0.##} GB";
    }

    private static void ApplyDeviceVisual(NotificationItem item, LanviRaTaskInfo task)
    {
        item.Icon = GetDeviceIconPath(task);
        item.IconSourceOverride = null;
        item.IconBadgeSource = null;
    }

    private static NotificationItem WithDeviceVisual(
        this NotificationItem item,
        LanviRaTaskInfo task)
    {
        ApplyDeviceVisual(item, task);
        return item;
    }

    private static string? GetDeviceIconPath(LanviRaTaskInfo task)
    {
        return SvgIconConverter.GetLanviraDeviceIconPath(
            LanviRaReceiveIconResolver.GetDeviceIconFileName(task.DeviceType));
    }

    /// <summary>
    /// The base icon is always set. The thumbnail override and badge are added only for Lyra-found
    /// tasks that have a thumbnail or that should not use the device icon; in the second case the
    /// override may be null while the badge is still set. Both are cleared otherwise, so an item
    /// updated in place drops stale images.
    /// </summary>
    private static void ApplyReceiveVisual(NotificationItem item, LanviRaTaskInfo task)
    {
        item.Icon = GetReceiveIconPath(task);
        var thumbnail = task.FoundByLyra ? GetThumbnailSource(task) : null;
        if (task.FoundByLyra &&
            (thumbnail is not null || !LanviRaReceiveIconResolver.ShouldUseDeviceIcon(task)))
        {
            item.IconSourceOverride = thumbnail;
            item.IconBadgeSource = GetLanviRaBadgeSource();
        }
        else
        {
            item.IconSourceOverride = null;
            item.IconBadgeSource = null;
        }
    }

    private static NotificationItem WithReceiveVisual(
        this NotificationItem item,
        LanviRaTaskInfo task)
    {
        ApplyReceiveVisual(item, task);
        return item;
    }

    private static string? GetReceiveIconPath(LanviRaTaskInfo task)
    {
        // The first file name feeds the resolver, with FilePath used when that name is blank.
        // ShouldUseDeviceIcon then picks the device icon set or the general icon set.
        var firstFileName = task.Files.FirstOrDefault()?.FileName;
        if (string.IsNullOrWhiteSpace(firstFileName))
        {
            firstFileName = task.FilePath;
        }

        var iconFileName = LanviRaReceiveIconResolver.GetIconFileName(task, firstFileName);
        if (!LanviRaReceiveIconResolver.ShouldUseDeviceIcon(task))
        {
            return SvgIconConverter.GetLanviraIconPath(iconFileName);
        }

        return SvgIconConverter.GetLanviraDeviceIconPath(iconFileName);
    }

    private static ImageSource? GetThumbnailSource(LanviRaTaskInfo task)
    {
        // A blank or missing thumbnail path yields null without an attempt to load it.
        if (string.IsNullOrWhiteSpace(task.ThumbnailPath) || !File.Exists(task.ThumbnailPath))
        {
            return null;
        }

        return IconToImageSourceConverter.LoadImageSource(task.ThumbnailPath);
    }

    /// <summary>
    /// The badge image is loaded on every call. It is null when the SVG path cannot be resolved.
    /// </summary>
    private static ImageSource? GetLanviRaBadgeSource()
    {
        var iconPath = SvgIconConverter.GetLanviraIconPath("LanviRaIcon.svg");
        return iconPath is not null
            ? IconToImageSourceConverter.LoadImageSource(iconPath)
            : null;
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, checking them in order, or
    /// an empty string if none qualifies. For example, ("", "Phone") gives "Phone".
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Runs the action inline when there is no WPF application dispatcher or the caller is already
    /// on it. Otherwise it queues the action with BeginInvoke, so callers cannot assume the action
    /// has finished when this returns.
    /// </summary>
    private static void RunOnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// Mutable per-task state: the merged task, the notification currently shown for it, and phase
    /// flags. AwaitingDecision is set while the incoming prompt is up, IsReceivingNotification and
    /// ReceivingCanCancel describe the progress item shown, and SucceededNotificationShown and
    /// IsTerminal stop later state updates.
    /// </summary>
    private sealed class ReceiveContext
    {
        public required LanviRaTaskInfo Task { get; set; }

        public NotificationItem? Notification { get; set; }

        public bool AwaitingDecision { get; set; }

        public bool CancelRequested { get; set; }

        public bool IsReceivingNotification { get; set; }

        public bool ReceivingCanCancel { get; set; }

        public bool SucceededNotificationShown { get; set; }

        public bool IsTerminal { get; set; }
    }

    /// <summary>
    /// Empty type whose only use is as the logger's category at the top of the class.
    /// </summary>
    private sealed class LanviRaReceiveNotificationHelper;
}
