/*
 * Represents one row in the transfer list, for either a send or a receive. The constructor fixes
 * the device id and direction. After that, UpdateFromSession copies a whole
 * LanviRaTransferSession, and UpdateProgressBytes, UpdateFileCount and UpdateFileSize apply
 * smaller changes. Titles, subtitles, visibility flags and remove eligibility are computed from
 * VisualState, StatusText, ErrorCode, the file category and the counts. For that reason, each
 * setter raises the computed properties it feeds.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.LanviRa.ViewModels;

public sealed class LanviRaTransferItemViewModel : ObservableObject
{
    private int _taskId;
    private string _fileName;
    private string _fileSize;
    private ImageSource _fileIcon;
    private double _progress;
    private string _statusText = string.Empty;
    private bool _canCancel;
    /// <summary>
    /// A new item starts in Sending, so ShouldShowProgress and ShouldShowSubtitle are true before
    /// any session update.
    /// </summary>
    private LanviRaTransferVisualState _visualState = LanviRaTransferVisualState.Sending;
    private long _currentBytes;
    private long _totalBytes;
    private int? _errorCode;
    private LanviRaFileCategory _fileCategory;
    private int _fileCount = 1;

    public LanviRaTransferItemViewModel(
        string deviceId,
        string fileName,
        string fileSize,
        ImageSource fileIcon,
        LanviRaTransferDirection direction = LanviRaTransferDirection.Send,
        int fileCount = 1,
        long totalBytes = 0)
    {
        DeviceId = deviceId;
        _fileName = fileName;
        _fileSize = fileSize;
        _fileIcon = fileIcon;
        Direction = direction;
        // File count is kept at 1 or more (0 or a negative value becomes 1), so the category title
        // helpers always get a positive count.
        _fileCount = Math.Max(1, fileCount);
        // A negative total becomes 0, which makes TransferSizeText show the plain FileSize string.
        _totalBytes = Math.Max(0, totalBytes);
    }

    public string DeviceId { get; }

    public LanviRaTransferDirection Direction { get; }

    public bool IsReceiving => Direction == LanviRaTransferDirection.Receive;

    public LanviRaFileCategory FileCategory
    {
        get => _fileCategory;
        set
        {
            if (SetProperty(ref _fileCategory, value))
            {
                OnPropertyChanged(nameof(DisplayTitle));
                OnPropertyChanged(nameof(SuccessStatusText));
            }
        }
    }

    public int FileCount
    {
        get => _fileCount;
        private set
        {
            // The comparison uses the clamped value, so setting 0 when the count is already 1
            // raises nothing.
            if (SetProperty(ref _fileCount, Math.Max(1, value)))
            {
                OnPropertyChanged(nameof(DisplayTitle));
                OnPropertyChanged(nameof(DisplaySubtitle));
                OnPropertyChanged(nameof(ShouldShowSubtitle));
                OnPropertyChanged(nameof(ShouldShowProgress));
            }
        }
    }

    public string FileName
    {
        get => _fileName;
        private set => SetProperty(ref _fileName, value);
    }

    public string FileSize
    {
        get => _fileSize;
        private set => SetProperty(ref _fileSize, value);
    }

    public ImageSource FileIcon
    {
        get => _fileIcon;
        private set => SetProperty(ref _fileIcon, value);
    }

    public int TaskId
    {
        get => _taskId;
        set => SetProperty(ref _taskId, value);
    }

    public int? ErrorCode
    {
        get => _errorCode;
        internal set
        {
            if (SetProperty(ref _errorCode, value))
            {
                OnPropertyChanged(nameof(DisplayTitle));
            }
        }
    }

    public double Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            if (SetProperty(ref _statusText, value))
            {
                OnPropertyChanged(nameof(SuccessStatusText));
                OnPropertyChanged(nameof(DisplayTitle));
                OnPropertyChanged(nameof(DisplaySubtitle));
                OnPropertyChanged(nameof(ShouldShowSubtitle));
                OnPropertyChanged(nameof(ShouldShowProgress));
            }
        }
    }

    public LanviRaTransferVisualState VisualState
    {
        get => _visualState;
        set
        {
            if (SetProperty(ref _visualState, value))
            {
                OnPropertyChanged(nameof(IsSucceeded));
                OnPropertyChanged(nameof(IsSending));
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(CanRemove));
                OnPropertyChanged(nameof(CanShowRemoveAction));
                OnPropertyChanged(nameof(SuccessStatusText));
                OnPropertyChanged(nameof(DisplayTitle));
                OnPropertyChanged(nameof(DisplaySubtitle));
                OnPropertyChanged(nameof(ShouldShowSubtitle));
                OnPropertyChanged(nameof(ShouldShowProgress));
            }
        }
    }

    public bool CanCancel
    {
        get => _canCancel;
        set
        {
            if (SetProperty(ref _canCancel, value))
            {
                OnPropertyChanged(nameof(IsSending));
                OnPropertyChanged(nameof(CanRemove));
                OnPropertyChanged(nameof(CanShowRemoveAction));
            }
        }
    }

    public bool IsSucceeded => VisualState == LanviRaTransferVisualState.Succeeded;

    public bool IsSending => VisualState == LanviRaTransferVisualState.Sending;

    /// <summary>
    /// Canceled is not counted here, unlike HasTransferError on the device item, so a canceled row
    /// keeps its normal title and subtitle.
    /// </summary>
    public bool HasError => VisualState is LanviRaTransferVisualState.Failed or LanviRaTransferVisualState.Rejected or LanviRaTransferVisualState.Busy;

    /// <summary>
    /// The second argument is true only for the four final states listed; the removal rule itself
    /// lives in LanviRaSendTaskStateMapper.
    /// </summary>
    public bool CanRemove =>
        LanviRaSendTaskStateMapper.CanRemoveRecord(
            CanCancel,
            VisualState is LanviRaTransferVisualState.Succeeded
                or LanviRaTransferVisualState.Failed
                or LanviRaTransferVisualState.Rejected
                or LanviRaTransferVisualState.Busy);

    public bool CanShowRemoveAction => CanCancel || CanRemove;

    /// <summary>
    /// On error, both directions use the error title from ErrorCode. Otherwise, a receive shows a
    /// category title built from the file count, and a send shows StatusText.
    /// </summary>
    public string DisplayTitle => Direction != LanviRaTransferDirection.Send
        ? (!HasError
            ? LanviRaFileCategoryHelper.GetDeviceReceivingTitle(FileCategory, Math.Max(1, FileCount))
            : GetErrorTitle())
        : (!HasError ? StatusText : GetErrorTitle());

    public string DisplaySubtitle => !HasError
        ? TransferSizeText
        : StatusText;

    /// <summary>传输总大小文本：显示 "当前/总大小"。</summary>
    public string TransferSizeText
    {
        get
        {
            // For example, 0 total bytes gives FileSize. With 512 current and 2048 total, it shows
            // both values formatted by LanviRaViewModel.FormatFileSize, joined with " / ".
            if (_totalBytes <= 0) return FileSize;
            var current = LanviRaViewModel.FormatFileSize(_currentBytes);
            var total = LanviRaViewModel.FormatFileSize(_totalBytes);
            return $"{current} / {total}";
        }
    }

    public bool ShouldShowSubtitle => IsReceiving || HasError || IsSending;

    /// <summary>
    /// A receiving row shows progress whatever its state, unless it has an error.
    /// </summary>
    public bool ShouldShowProgress => (IsSending || IsReceiving) && !HasError;

    public string SuccessStatusText => IsReceiving
        ? LanviRaFileCategoryHelper.GetSuccessTitle(FileCategory, Math.Max(1, FileCount))
        : LanviRaFileCategoryHelper.GetSendSuccessTitle(FileCategory, Math.Max(1, FileCount));

    internal void UpdateFromSession(LanviRaTransferSession session, ImageSource fileIcon)
    {
        // The session's raw error code and state are first mapped to the ErrorCode and VisualState
        // this row displays.
        var restored = LanviRaTransferPresentationPolicy.Restore(session.ErrorCode, session.State);
        TaskId = session.TaskId;
        FileName = session.FileName;
        FileSize = session.FileSizeText;
        FileIcon = fileIcon;
        Progress = session.Progress;
        StatusText = session.StatusText;
        ErrorCode = restored.ErrorCode;
        CanCancel = session.CanCancel;
        FileCount = Math.Max(1, session.FileCount);
        FileCategory = session.FileCategory;
        _currentBytes = session.CurrentBytes;
        _totalBytes = session.TotalBytes;
        // The byte fields have no setters, so their dependents are raised by hand after both
        // totals are assigned.
        OnPropertyChanged(nameof(TransferSizeText));
        OnPropertyChanged(nameof(DisplaySubtitle));
        // VisualState is set last, so the many properties it raises are computed from the fully
        // updated fields.
        VisualState = restored.VisualState;
    }

    private string GetErrorTitle()
    {
        return LanviRaTransferPresentationPolicy.GetErrorTitle(ErrorCode);
    }

    internal void UpdateProgressBytes(long currentBytes, long totalBytes)
    {
        _currentBytes = Math.Max(0, currentBytes);
        // The total never shrinks: after 1000, an update with 0 keeps 1000. The current value is
        // floored at 0.
        _totalBytes = Math.Max(_totalBytes, totalBytes);
        OnPropertyChanged(nameof(TransferSizeText));
        OnPropertyChanged(nameof(DisplaySubtitle));
    }

    internal void UpdateFileCount(int fileCount)
    {
        FileCount = fileCount;
    }

    internal void UpdateFileSize(string fileSize)
    {
        // The field is written directly with FileSize's name, so the two size-derived properties
        // are also raised, which the private setter would not do.
        if (SetProperty(ref _fileSize, fileSize, nameof(FileSize)))
        {
            OnPropertyChanged(nameof(TransferSizeText));
            OnPropertyChanged(nameof(DisplaySubtitle));
        }
    }
}
