/*
 * Keeps a list of file-receive sessions in step with events from SmartShareService, so the UI can
 * bind to them and watch them change. A single store registers for the service's task events in
 * Initialize and removes them in Shutdown. Each handler moves its work onto the UI dispatcher,
 * where it finds or creates a LanviRaTransferSession keyed by LanviRaTaskKey. It then merges in
 * task and known-device details, maps the task state to a session state, and raises SessionAdded,
 * SessionUpdated or SessionRemoved. The store only creates sessions for Receive tasks, and every
 * change to a session goes through its internal methods, which raise property-change
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RenroRix.Resources;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// Pending is the first member and so the default of a session's state field: a session whose
/// status has not yet been set reports Pending.
/// </summary>
public enum LanviRaTransferSessionState
{
    Pending,
    Preparing,
    Connecting,
    Transferring,
    Succeeded,
    Cancelled,
    Failed,
    Rejected
}

/// <summary>
/// Fixed when the session is constructed: a Receive task type maps to Receive, and every other task
/// type maps to Send.
/// </summary>
public enum LanviRaTransferDirection
{
    Send,
    Receive
}

/// <summary>
/// Bindable view of one transfer, built from task info, known-device info, status and progress. Its
/// setters go through SetProperty, so a notification is raised only when a value actually changes.
/// </summary>
public sealed class LanviRaTransferSession : ObservableObject
{
    private int _deviceType;
    private bool _foundByLyra;
    /// <summary>
    /// Shown until a task or device supplies a non-blank name.
    /// </summary>
    private string _deviceName = Strings.LanviRa_DeviceFallback;
    /// <summary>
    /// Starts at 1, and later updates only replace it with positive counts, so it never drops below
    /// 1.
    /// </summary>
    private int _fileCount = 1;
    private string _fileName = string.Empty;
    private string _fileSizeText = string.Empty;
    private long _currentBytes;
    private long _totalBytes;
    private double _progress;
    private string _statusText = string.Empty;
    private string? _errorText;
    private int? _errorCode;
    private LanviRaTransferSessionState _state;
    private bool _canCancel;

    /// <summary>
    /// Key and Direction are fixed here, while every other field is filled by the same merge that
    /// later updates reuse.
    /// </summary>
    internal LanviRaTransferSession(LanviRaTaskInfo task)
    {
        Key = task.Key;
        Direction = task.TaskType == LanviRaTaskType.Receive
            ? LanviRaTransferDirection.Receive
            : LanviRaTransferDirection.Send;
        ApplyTask(task);
    }

    public LanviRaTaskKey Key { get; }

    public string DeviceId => Key.DeviceId;

    public int TaskId => Key.TaskId;

    public LanviRaTransferDirection Direction { get; }

    public string DeviceName
    {
        get => _deviceName;
        private set => SetProperty(ref _deviceName, value);
    }

    public int DeviceType
    {
        get => _deviceType;
        private set => SetProperty(ref _deviceType, value);
    }

    public bool FoundByLyra
    {
        get => _foundByLyra;
        private set => SetProperty(ref _foundByLyra, value);
    }

    public int FileCount
    {
        get => _fileCount;
        private set => SetProperty(ref _fileCount, value);
    }

    public LanviRaFileCategory FileCategory { get; private set; }

    /// <summary>
    /// Set only through MarkCancelRequested, which raises the change notification by hand because
    /// this property has no backing field.
    /// </summary>
    public bool CancelRequested { get; private set; }

    public string FileName
    {
        get => _fileName;
        private set => SetProperty(ref _fileName, value);
    }

    public string FileSizeText
    {
        get => _fileSizeText;
        private set => SetProperty(ref _fileSizeText, value);
    }

    public long CurrentBytes
    {
        get => _currentBytes;
        private set => SetProperty(ref _currentBytes, value);
    }

    public long TotalBytes
    {
        get => _totalBytes;
        private set => SetProperty(ref _totalBytes, value);
    }

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string? ErrorText
    {
        get => _errorText;
        // HasError depends on the error text, so it is re-announced, but only when the text really
        // changed.
        private set
        {
            if (!SetProperty(ref _errorText, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasError));
        }
    }

    public int? ErrorCode
    {
        get => _errorCode;
        private set => SetProperty(ref _errorCode, value);
    }

    public LanviRaTransferSessionState State
    {
        get => _state;
        // The three derived flags read State, so each is re-announced whenever the state changes.
        private set
        {
            if (!SetProperty(ref _state, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsSucceeded));
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool CanCancel
    {
        get => _canCancel;
        private set => SetProperty(ref _canCancel, value);
    }

    public bool IsSucceeded => State == LanviRaTransferSessionState.Succeeded;

    /// <summary>
    /// True only for the three in-progress states. Pending and every finished state count as
    /// inactive.
    /// </summary>
    public bool IsActive => State is
        LanviRaTransferSessionState.Preparing or
        LanviRaTransferSessionState.Connecting or
        LanviRaTransferSessionState.Transferring;

    /// <summary>
    /// The pattern's "or" binds tighter than "||", so this is true for any of the three
    /// failure-like states, or whenever ErrorText is non-blank in any state.
    /// </summary>
    public bool HasError => State is
        LanviRaTransferSessionState.Cancelled or
        LanviRaTransferSessionState.Failed or
        LanviRaTransferSessionState.Rejected ||
        !string.IsNullOrWhiteSpace(ErrorText);

    /// <summary>
    /// Merges task info without ever erasing: blank names, zero device types, non-positive counts
    /// and sizes, and Unknown categories leave earlier values in place, and FoundByLyra can only
    /// turn from false to true.
    /// </summary>
    internal void ApplyTask(LanviRaTaskInfo task)
    {
        if (!string.IsNullOrWhiteSpace(task.DeviceName))
        {
            DeviceName = task.DeviceName;
        }

        if (task.DeviceType != 0)
        {
            DeviceType = task.DeviceType;
        }

        if (task.FoundByLyra)
        {
            FoundByLyra = true;
        }

        if (task.FileCount > 0)
        {
            FileCount = task.FileCount;
        }

        var category = LanviRaFileCategoryHelper.Classify(task.Files);
        if (category != LanviRaFileCategory.Unknown)
        {
            FileCategory = category;
        }

        // Total size and its display text are set together, so both always describe the same byte
        // count.
        if (task.FilesTotalSize > 0)
        {
            TotalBytes = task.FilesTotalSize;
            FileSizeText = FormatBytes(task.FilesTotalSize);
        }

        // Prefers the first listed file's name and falls back to the last segment of FilePath. If
        // GetFileName throws, the result becomes empty and the current name is kept.
        var fileName = task.Files.FirstOrDefault()?.FileName;
        if (string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(task.FilePath))
        {
            try
            {
                fileName = System.IO.Path.GetFileName(task.FilePath);
            }
            catch
            {
                fileName = string.Empty;
            }
        }

        if (!string.IsNullOrWhiteSpace(fileName))
        {
            FileName = fileName;
        }
    }

    /// <summary>
    /// Same fill-only merge as ApplyTask, using a device record: either Lyra discovery flag sets
    /// FoundByLyra.
    /// </summary>
    internal void ApplyDevice(LanviRaDevice device)
    {
        if (!string.IsNullOrWhiteSpace(device.Name))
        {
            DeviceName = device.Name;
        }

        if (device.DeviceType != 0)
        {
            DeviceType = device.DeviceType;
        }

        if (device.FoundByLyraBroadcast || device.FoundByLyraService)
        {
            FoundByLyra = true;
        }
    }

    /// <summary>
    /// The error text and code default to null, so any call that omits them clears an earlier
    /// error. Progress is recomputed only when entering Transferring with a known total. For
    /// example, 512 of 2048 bytes gives 25; other states leave Progress as it was.
    /// </summary>
    internal void SetStatus(
        LanviRaTransferSessionState state,
        string statusText,
        bool canCancel,
        string? errorText = null,
        int? errorCode = null)
    {
        State = state;
        StatusText = statusText;
        CanCancel = canCancel;
        ErrorText = errorText;
        ErrorCode = errorCode;

        if (state == LanviRaTransferSessionState.Transferring && TotalBytes > 0)
        {
            Progress = Math.Clamp(CurrentBytes * 100.0 / TotalBytes, 0, 100);
        }
    }

    /// <summary>
    /// Always raises a notification, even when the value is unchanged.
    /// </summary>
    internal void MarkCancelRequested(bool value)
    {
        CancelRequested = value;
        OnPropertyChanged(nameof(CancelRequested));
    }

    /// <summary>
    /// Zero or negative counts are ignored, so the last positive count stays.
    /// </summary>
    internal void SetFileCount(int count)
    {
        if (count > 0)
        {
            FileCount = count;
        }
    }

    /// <summary>
    /// Blank paths, paths with no file name and paths that make GetFileName throw all leave
    /// FileName unchanged.
    /// </summary>
    internal void SetFileNameFromPath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            var name = System.IO.Path.GetFileName(filePath);
            if (!string.IsNullOrWhiteSpace(name))
            {
                FileName = name;
            }
        }
        catch
        {
            // 忽略不合法路径
        }
    }

    internal void MarkSucceeded(string statusText)
    {
        // Set before SetStatus, because SetStatus does not recompute progress for Succeeded. The
        // bar therefore stays at 100 even when no byte counts ever arrived.
        Progress = 100;
        SetStatus(
            LanviRaTransferSessionState.Succeeded,
            statusText,
            canCancel: false);
    }

    /// <summary>
    /// Negative byte counts become 0. A non-positive total keeps the previous total. For example,
    /// current 3000 with total 2000 clamps to 100, and any count with no known total shows 0. Every
    /// call forces Transferring, clears ErrorText but not ErrorCode, and enables cancel.
    /// </summary>
    internal void SetProgress(long currentBytes, long totalBytes, string statusText)
    {
        CurrentBytes = Math.Max(0, currentBytes);
        if (totalBytes > 0)
        {
            TotalBytes = totalBytes;
            FileSizeText = FormatBytes(totalBytes);
        }

        Progress = TotalBytes > 0
            ? Math.Clamp(CurrentBytes * 100.0 / TotalBytes, 0, 100)
            : 0;

        State = LanviRaTransferSessionState.Transferring;
        StatusText = statusText;
        ErrorText = null;
        CanCancel = true;
    }

    /// <summary>
    /// Uses binary units with up to two decimals in the current culture. For example, 1023 gives
    /// "1023 B", 1536 gives "1.5 KB", and 1048576 gives "1 MB". The GB threshold of 1073741824
    /// still fits in an int.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.##} KB";
        }

        if (bytes < 1024 * 1024 * 1024)
        {
            return $"{bytes / 1024.0 / 1024:0.##} MB";
        }

        return $"{bytes / 1024.0 / 1024 / 1024:0.##} GB";
    }
}

/// <summary>
/// Process-wide singleton built lazily on first use of Instance. Its handlers change state only
/// inside RunOnUiThread.
/// </summary>
public sealed class LanviRaTransferSessionStore
{
    private static readonly RenroRix.AppLogger _log = RenroRix.AppLog.For<LanviRaTransferSessionStore>();

    private static readonly Lazy<LanviRaTransferSessionStore> _lazy = new(() => new LanviRaTransferSessionStore());
    /// <summary>
    /// Mirrors Sessions exactly: entries are added to both in GetOrCreateInternal and removed from
    /// both in RemoveInternal. It gives key lookup, while the collection gives UI binding.
    /// </summary>
    private readonly Dictionary<LanviRaTaskKey, LanviRaTransferSession> _sessions = new();
    /// <summary>
    /// Guards against adding the event handlers twice, or removing them when they were never added.
    /// </summary>
    private bool _initialized;

    private LanviRaTransferSessionStore()
    {
    }

    public static LanviRaTransferSessionStore Instance => _lazy.Value;

    public ObservableCollection<LanviRaTransferSession> Sessions { get; } = new();

    /// <summary>
    /// Repeat calls do nothing. Sessions only begin to appear after this runs, since the store
    /// creates them only from service events.
    /// </summary>
    [SuppressMessage("Technical", "CA1502:Avoid excessive complexity", Justification = "Event subscriptions are explicit lifecycle registrations.")]
    public void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        var smartShare = SmartShareService.Instance;
        smartShare.LanviRaTransferTaskCreated += OnTaskCreated;
        smartShare.LanviRaTransferTaskStateChanged += OnTaskStateChanged;
        smartShare.LanviRaTransferTaskProgress += OnTaskProgress;
        smartShare.LanviRaTransferTaskSucceeded += OnTaskSucceeded;
        smartShare.LanviRaTransferTaskFailed += OnTaskFailed;
        smartShare.LanviRaTaskInfoUpdated += OnTaskInfoUpdated;
        smartShare.LanviRaNotStartedTaskRemoved += OnNotStartedTaskRemoved;
        _log.Info("LanviRa transfer session store initialized");
    }

    /// <summary>
    /// The flag is reset and the handlers removed at once, but the clearing is dispatched. When
    /// called off the UI thread, the lists may empty after this method returns. No SessionRemoved
    /// events are raised for the cleared sessions.
    /// </summary>
    [SuppressMessage("Technical", "CA1502:Avoid excessive complexity", Justification = "Event unsubscriptions are explicit lifecycle registrations.")]
    public void Shutdown()
    {
        if (!_initialized)
        {
            return;
        }

        _initialized = false;
        var smartShare = SmartShareService.Instance;
        smartShare.LanviRaTransferTaskCreated -= OnTaskCreated;
        smartShare.LanviRaTransferTaskStateChanged -= OnTaskStateChanged;
        smartShare.LanviRaTransferTaskProgress -= OnTaskProgress;
        smartShare.LanviRaTransferTaskSucceeded -= OnTaskSucceeded;
        smartShare.LanviRaTransferTaskFailed -= OnTaskFailed;
        smartShare.LanviRaTaskInfoUpdated -= OnTaskInfoUpdated;
        smartShare.LanviRaNotStartedTaskRemoved -= OnNotStartedTaskRemoved;

        RunOnUiThread(() =>
        {
            _sessions.Clear();
            Sessions.Clear();
        });
        _log.Info("LanviRa transfer session store shutdown");
    }

    /// <summary>
    /// The three store events are raised inside the dispatched actions, so subscribers run on the
    /// UI thread whenever a dispatcher exists.
    /// </summary>
    public event EventHandler<LanviRaTransferSession>? SessionAdded;

    public event EventHandler<LanviRaTransferSession>? SessionUpdated;

    public event EventHandler<LanviRaTransferSession>? SessionRemoved;

    /// <summary>
    /// Returns null when no session has the key.
    /// </summary>
    public LanviRaTransferSession? Find(LanviRaTaskKey key)
    {
        return _sessions.TryGetValue(key, out var session) ? session : null;
    }

    /// <summary>
    /// Matches device ids exactly and case-sensitively, and returns a snapshot array rather than a
    /// live view.
    /// </summary>
    public IReadOnlyList<LanviRaTransferSession> GetForDevice(string deviceId)
    {
        return _sessions.Values
            .Where(session => string.Equals(session.DeviceId, deviceId, StringComparison.Ordinal))
            .ToArray();
    }

    /// <summary>
    /// Clears any earlier cancel request and shows Connecting with cancel enabled. Unknown keys are
    /// ignored.
    /// </summary>
    public void MarkReceiving(LanviRaTaskKey key, string statusText)
    {
        RunOnUiThread(() =>
        {
            if (!_sessions.TryGetValue(key, out var session))
            {
                return;
            }

            session.MarkCancelRequested(false);
            session.SetStatus(
                LanviRaTransferSessionState.Connecting,
                statusText,
                canCancel: true);
            PublishUpdated(session);
        });
    }

    /// <summary>
    /// Keeps the Transferring state but disables cancel and sets CancelRequested. After that,
    /// progress events are dropped, and a later Cancelled or failed task event removes the session
    /// instead of showing it.
    /// </summary>
    public void MarkCancelling(LanviRaTaskKey key)
    {
        RunOnUiThread(() =>
        {
            if (!_sessions.TryGetValue(key, out var session))
            {
                return;
            }

            session.MarkCancelRequested(true);
            session.SetStatus(
                LanviRaTransferSessionState.Transferring,
                Strings.LanviRa_CancellingReceive,
                canCancel: false);
            PublishUpdated(session);
        });
    }

    /// <summary>
    /// Undoes MarkCancelling: the flag is cleared and cancel is enabled again, and the status shows
    /// that cancelling failed.
    /// </summary>
    public void MarkCancelFailed(LanviRaTaskKey key)
    {
        RunOnUiThread(() =>
        {
            if (!_sessions.TryGetValue(key, out var session))
            {
                return;
            }

            session.MarkCancelRequested(false);
            session.SetStatus(
                LanviRaTransferSessionState.Transferring,
                Strings.LanviRa_CancelReceiveFailed,
                canCancel: true);
            PublishUpdated(session);
        });
    }

    public void Remove(LanviRaTaskKey key)
    {
        RunOnUiThread(() => RemoveInternal(key));
    }

    public void ClearFinishedSessions()
    {
        ClearFinishedSessionsForDevice(null);
    }

    public void ClearFinishedSessions(string deviceId)
    {
        ClearFinishedSessionsForDevice(deviceId);
    }

    /// <summary>
    /// A null or blank device id means all devices. Finished means neither active nor Pending,
    /// which leaves Succeeded, Cancelled, Failed and Rejected. Keys are copied to an array first,
    /// because RemoveInternal changes the dictionary while it is being enumerated.
    /// </summary>
    private void ClearFinishedSessionsForDevice(string? deviceId)
    {
        RunOnUiThread(() =>
        {
            foreach (var key in _sessions
                .Where(pair => string.IsNullOrWhiteSpace(deviceId) ||
                    string.Equals(pair.Key.DeviceId, deviceId, StringComparison.Ordinal))
                .Where(pair => !pair.Value.IsActive && pair.Value.State != LanviRaTransferSessionState.Pending)
                .Select(pair => pair.Key)
                .ToArray())
            {
                RemoveInternal(key);
            }
        });
    }

    /// <summary>
    /// Only receive tasks create sessions. An existing session for the same key gets the enriched
    /// task merged in. Either way, the session is put into Connecting, and the event raised is
    /// Added or Updated depending on whether it was new.
    /// </summary>
    private void OnTaskCreated(object? sender, LanviRaTaskCreatedEventArgs e)
    {
        if (e.Task.TaskType != LanviRaTaskType.Receive)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            var session = GetOrCreateInternal(e.Task, out var added);
            session.ApplyTask(EnrichTaskFromKnownDevice(e.Task));
            ApplyKnownDevice(session);
            session.SetStatus(
                LanviRaTransferSessionState.Connecting,
                Strings.LanviRa_Connecting,
                canCancel: true);
            PublishSession(session, added);
        });
    }

    /// <summary>
    /// Task ids of zero or below, non-receive tasks and keys with no session are all ignored; this
    /// handler never creates sessions.
    /// </summary>
    [SuppressMessage("Technical", "CA1502:Avoid excessive complexity", Justification = "Receive state mapping follows LanviRa task states.")]
    private void OnTaskStateChanged(object? sender, LanviRaTaskStateChangedEventArgs e)
    {
        if (e.TaskType != LanviRaTaskType.Receive || e.Key.TaskId <= 0)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            if (!_sessions.TryGetValue(e.Key, out var session))
            {
                return;
            }

            ApplyKnownDevice(session);
            // A cancel counts as the user's own only when CancelRequested was set. Otherwise it is
            // reported as Failed, with text saying the sender cancelled. Any unlisted task state
            // falls back to Connecting with cancel enabled.
            var (state, statusText, canCancel, errorText) = e.State switch
            {
                LanviRaTaskState.WaitInQueue or LanviRaTaskState.CreatingAccessPoint => (
                    LanviRaTransferSessionState.Preparing,
                    Strings.LanviRa_PreparingReceive,
                    true,
                    null),
                LanviRaTaskState.WaitReceive or LanviRaTaskState.Connecting => (
                    LanviRaTransferSessionState.Connecting,
                    Strings.LanviRa_Connecting,
                    true,
                    null),
                LanviRaTaskState.FileReceiving or LanviRaTaskState.FileSending => (
                    LanviRaTransferSessionState.Transferring,
                    Strings.LanviRa_ReceivingFiles,
                    true,
                    null),
                LanviRaTaskState.Done => (
                    LanviRaTransferSessionState.Succeeded,
                    string.Format(Strings.LanviRa_ReceiveSuccessMultiple, Math.Max(1, session.FileCount)),
                    false,
                    null),
                LanviRaTaskState.Cancelled or LanviRaTaskState.ConnectDeviceCancelled => session.CancelRequested
                    ? (
                        LanviRaTransferSessionState.Cancelled,
                        Strings.LanviRa_ReceiveCancelled,
                        false,
                        Strings.LanviRa_ReceiveCancelled)
                    : (
                        LanviRaTransferSessionState.Failed,
                        Strings.LanviRa_SenderCancelledTransfer,
                        false,
                        Strings.LanviRa_SenderCancelledTransfer),
                LanviRaTaskState.Rejected => (
                    LanviRaTransferSessionState.Rejected,
                    Strings.LanviRa_ReceiveRequestRejected,
                    false,
                    Strings.LanviRa_ReceiveRequestRejected),
                LanviRaTaskState.Timeout => (
                    LanviRaTransferSessionState.Failed,
                    LanviRaErrorDescription.ConnectionTimeout,
                    false,
                    LanviRaErrorDescription.ConnectionTimeout),
                LanviRaTaskState.Failed or LanviRaTaskState.Aborted => (
                    LanviRaTransferSessionState.Failed,
                    Strings.LanviRa_ReceiveFailed,
                    false,
                    Strings.LanviRa_ReceiveFailed),
                _ => (
                    LanviRaTransferSessionState.Connecting,
                    Strings.LanviRa_Connecting,
                    true,
                    null)
            };

            // A cancel the user asked for removes the session outright, so it never appears as a
            // finished entry.
            if (session.CancelRequested && state == LanviRaTransferSessionState.Cancelled)
            {
                RemoveInternal(e.Key);
                return;
            }

            session.SetStatus(state, statusText, canCancel, errorText);
            PublishUpdated(session);
        });
    }

    /// <summary>
    /// Send progress passes this filter, but it only ever updates sessions already in the
    /// dictionary.
    /// </summary>
    private void OnTaskProgress(object? sender, LanviRaTaskProgressEventArgs e)
    {
        if (e.TaskType is not (LanviRaTaskType.Send or LanviRaTaskType.Receive))
        {
            return;
        }

        if (e.Key.TaskId <= 0)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            if (!_sessions.TryGetValue(e.Key, out var session))
            {
                return;
            }

            // Finished sessions and sessions waiting on a cancel ignore late progress. Without
            // this, SetProgress would force them back to Transferring.
            if (session.State is
                LanviRaTransferSessionState.Succeeded or
                LanviRaTransferSessionState.Cancelled or
                LanviRaTransferSessionState.Failed or
                LanviRaTransferSessionState.Rejected ||
                session.CancelRequested)
            {
                return;
            }

            ApplyKnownDevice(session);
            // The event's progress values are treated as byte counts.
            session.SetProgress(e.CurrentProgress, e.TotalProgress, Strings.LanviRa_ReceivingFiles);
            PublishUpdated(session);
        });
    }

    /// <summary>
    /// The final task info is merged before FileCount is read, so the success text uses the latest
    /// count, with a minimum of 1.
    /// </summary>
    private void OnTaskSucceeded(object? sender, LanviRaTaskSucceededEventArgs e)
    {
        if (e.Task.TaskType != LanviRaTaskType.Receive)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            var task = EnrichTaskFromKnownDevice(e.Task);
            if (!_sessions.TryGetValue(task.Key, out var session))
            {
                return;
            }

            session.ApplyTask(task);
            ApplyKnownDevice(session);
            session.MarkSucceeded(string.Format(
                Strings.LanviRa_ReceiveSuccessMultiple,
                Math.Max(1, session.FileCount)));
            PublishUpdated(session);
        });
    }

    /// <summary>
    /// A failure after a requested cancel is treated as the cancel's outcome and removes the
    /// session. Otherwise the numeric error is described using the device name and kept in
    /// ErrorCode.
    /// </summary>
    private void OnTaskFailed(object? sender, LanviRaTaskFailedEventArgs e)
    {
        if (!e.IsReceive || e.Key.TaskId <= 0)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            if (!_sessions.TryGetValue(e.Key, out var session))
            {
                return;
            }

            ApplyKnownDevice(session);

            if (session.CancelRequested)
            {
                RemoveInternal(e.Key);
                return;
            }

            var errorText = LanviRaErrorDescription.DescribeReceiveTaskError(e.Error, session.DeviceName);
            session.SetStatus(
                LanviRaTransferSessionState.Failed,
                errorText,
                canCancel: false,
                errorText: errorText,
                errorCode: e.Error);
            PublishUpdated(session);
        });
    }

    /// <summary>
    /// Applies to any task type, for keys that already have a session. SessionUpdated is raised
    /// even when neither field changed anything.
    /// </summary>
    private void OnTaskInfoUpdated(object? sender, LanviRaTaskInfoUpdatedEventArgs e)
    {
        RunOnUiThread(() =>
        {
            if (!_sessions.TryGetValue(e.Key, out var session))
            {
                return;
            }

            if (e.FileCount > 0)
            {
                session.SetFileCount(e.FileCount);
            }

            if (!string.IsNullOrWhiteSpace(e.FilePath))
            {
                session.SetFileNameFromPath(e.FilePath);
            }

            PublishUpdated(session);
        });
    }

    /// <summary>
    /// A device may be keyed by either of its two ids, so both are collected. Only sessions still
    /// Pending for one of them are removed. Keys are copied first, because removal changes the
    /// dictionary.
    /// </summary>
    private void OnNotStartedTaskRemoved(object? sender, LanviRaNotStartedTaskRemovedEventArgs e)
    {
        RunOnUiThread(() =>
        {
            var deviceIds = new HashSet<string>(StringComparer.Ordinal)
            {
                e.Device.DeviceId,
                e.Device.Id.ToString()
            };

            foreach (var key in _sessions
                .Where(pair => pair.Value.State == LanviRaTransferSessionState.Pending &&
                    deviceIds.Contains(pair.Key.DeviceId))
                .Select(pair => pair.Key)
                .ToArray())
            {
                RemoveInternal(key);
            }
        });
    }

    /// <summary>
    /// Runs only inside dispatched actions, because it adds to the bound collection. The
    /// constructor has already applied the raw task, so callers can merge enriched info afterwards.
    /// </summary>
    private LanviRaTransferSession GetOrCreateInternal(LanviRaTaskInfo task, out bool added)
    {
        if (_sessions.TryGetValue(task.Key, out var existing))
        {
            added = false;
            return existing;
        }

        var session = new LanviRaTransferSession(task);
        _sessions[task.Key] = session;
        Sessions.Add(session);
        added = true;
        return session;
    }

    /// <summary>
    /// Returns a modified copy, made with the record "with" expression, in which values from the
    /// task win and the known device only fills blanks, a zero type or a false Lyra flag. It
    /// returns the task unchanged when the device is unknown.
    /// </summary>
    private static LanviRaTaskInfo EnrichTaskFromKnownDevice(LanviRaTaskInfo task)
    {
        var knownDevice = SmartShareService.Instance.GetKnownLanviRaDevice(task.DeviceId);
        if (knownDevice == null)
        {
            return task;
        }

        return task with
        {
            DeviceName = FirstNotEmpty(task.DeviceName, knownDevice.Name),
            DeviceType = task.DeviceType != 0 ? task.DeviceType : knownDevice.DeviceType,
            FoundByLyra = task.FoundByLyra ||
                knownDevice.FoundByLyraBroadcast ||
                knownDevice.FoundByLyraService
        };
    }

    /// <summary>
    /// Refreshes name, type and the Lyra flag from the service's current record for this device, if
    /// it has one.
    /// </summary>
    private static void ApplyKnownDevice(LanviRaTransferSession session)
    {
        var knownDevice = SmartShareService.Instance.GetKnownLanviRaDevice(session.DeviceId);
        if (knownDevice != null)
        {
            session.ApplyDevice(knownDevice);
        }
    }

    /// <summary>
    /// A new session raises only SessionAdded, and an existing one raises only SessionUpdated.
    /// </summary>
    private void PublishSession(LanviRaTransferSession session, bool added)
    {
        if (added)
        {
            SessionAdded?.Invoke(this, session);
            return;
        }

        PublishUpdated(session);
    }

    private void PublishUpdated(LanviRaTransferSession session)
    {
        SessionUpdated?.Invoke(this, session);
    }

    /// <summary>
    /// Unknown keys do nothing, so removing twice raises SessionRemoved only once.
    /// </summary>
    private void RemoveInternal(LanviRaTaskKey key)
    {
        if (!_sessions.Remove(key, out var session))
        {
            return;
        }

        Sessions.Remove(session);
        SessionRemoved?.Invoke(this, session);
    }

    /// <summary>
    /// Returns the first non-blank value, or an empty string when every value is null or blank.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// With no application dispatcher, or when already on its thread, the action runs at once.
    /// Otherwise it is queued with BeginInvoke and the caller returns before it runs.
    /// </summary>
    private static void RunOnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }
}
