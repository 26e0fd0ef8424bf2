/*
 * Immutable records carrying share-session data: per-file entries, a full task description with a
 * derived lookup key, status snapshots that can optionally attach that task, and menu selections
 * whose total size may be absent.
 */
namespace RenroRix.Services.SmartShare;

public sealed record LanviRaFileInfo(string FileName, bool IsLivePhoto);

public sealed record LanviRaTaskInfo
{
    public string DeviceId { get; init; } = string.Empty;
    public int TaskId { get; init; }
    public int FileCount { get; init; }
    public int DeviceType { get; init; }
    public bool FoundByLyra { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public string ReceiveDirectory { get; init; } = string.Empty;
    public string ReceiveFilePath { get; init; } = string.Empty;
    public int Nounce { get; init; }
    public int Channel { get; init; }
    public LanviRaTaskType TaskType { get; init; } = LanviRaTaskType.None;
    public long FilesTotalSize { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check unless an
    /// initializer sets null.
    /// </summary>
    public IReadOnlyList<LanviRaFileInfo> Files { get; init; } = Array.Empty<LanviRaFileInfo>();
    public string ThumbnailPath { get; init; } = string.Empty;
    /// <summary>
    /// Built fresh on each read; as a record struct it compares by value, so two tasks with equal
    /// DeviceId and TaskId yield equal keys whatever their other fields.
    /// </summary>
    public LanviRaTaskKey Key => new(DeviceId, TaskId);
}

public readonly record struct LanviRaTaskKey(string DeviceId, int TaskId);

public sealed record LanviRaTaskStatusSnapshot(
    uint DeviceId,
    int TaskId,
    LanviRaTaskState State,
    LanviRaTaskType TaskType,
    LanviRaTaskInfo? Task = null);

public sealed record LanviRaMenuSelection(
    string FileName,
    int FileCount,
    bool IsFolder,
    long? FilesTotalSize = null);
