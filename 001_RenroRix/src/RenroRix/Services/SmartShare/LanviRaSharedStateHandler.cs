/*
 * Defines the event argument types and the progress snapshot record that carry task, device and
 * dialog data to listeners. LanviRaProtocol converts between these types and the JSON sent over
 * RPC. Outgoing parameters are built as JsonObject. Incoming task and menu payloads are read from
 * JsonElement through tolerant helpers that accept numbers, numeric strings and booleans
 * interchangeably. Those helpers fall back to empty text or zero instead of throwing. A malformed
 * payload therefore yields a mostly empty object, and callers must check fields such as TaskId
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace RenroRix.Services.SmartShare;

/// <summary>
/// Progress of one task at one moment; DeviceId here is the numeric RPC form, unlike the string
/// DeviceId in LanviRaTaskKey, and LanviRaTaskProgressSnapshotIndex keys these records by device
/// and task.
/// </summary>
public sealed record LanviRaTaskProgressSnapshot(
    uint DeviceId,
    int TaskId,
    long CurrentProgress,
    long TotalProgress,
    int RemainedSeconds);

public sealed class LanviRaIncomingTaskEventArgs : EventArgs
{
    public LanviRaIncomingTaskEventArgs(LanviRaTaskInfo task, LanviRaDevice device)
    {
        Task = task;
        Device = device;
    }

    public LanviRaTaskInfo Task { get; }
    public LanviRaDevice Device { get; }
}

public sealed class LanviRaTaskCreatedEventArgs : EventArgs
{
    public LanviRaTaskCreatedEventArgs(LanviRaTaskInfo task)
    {
        Task = task;
    }

    public LanviRaTaskInfo Task { get; }
}

/// <summary>
/// Carries the task type alongside the state so listeners can tell send transitions from receive
/// transitions without looking the task up.
/// </summary>
public sealed class LanviRaTaskStateChangedEventArgs : EventArgs
{
    public LanviRaTaskStateChangedEventArgs(LanviRaTaskKey key, LanviRaTaskState state, LanviRaTaskType taskType)
    {
        Key = key;
        State = state;
        TaskType = taskType;
    }

    public LanviRaTaskKey Key { get; }
    public LanviRaTaskState State { get; }
    public LanviRaTaskType TaskType { get; }
}

/// <summary>
/// Values are stored as given, so a listener computing a percentage must handle a TotalProgress of
/// zero itself.
/// </summary>
public sealed class LanviRaTaskProgressEventArgs : EventArgs
{
    public LanviRaTaskProgressEventArgs(LanviRaTaskKey key, LanviRaTaskType taskType, long currentProgress, long totalProgress, int remainedSeconds)
    {
        Key = key;
        TaskType = taskType;
        CurrentProgress = currentProgress;
        TotalProgress = totalProgress;
        RemainedSeconds = remainedSeconds;
    }

    public LanviRaTaskKey Key { get; }
    public LanviRaTaskType TaskType { get; }
    public long CurrentProgress { get; }
    public long TotalProgress { get; }
    public int RemainedSeconds { get; }
}

public sealed class LanviRaTaskSucceededEventArgs : EventArgs
{
    public LanviRaTaskSucceededEventArgs(LanviRaTaskInfo task)
    {
        Task = task;
    }

    public LanviRaTaskInfo Task { get; }
}

/// <summary>
/// Error is the raw numeric code; LanviRaTaskFailurePolicy.Classify can sort it into busy or
/// failed.
/// </summary>
public sealed class LanviRaTaskFailedEventArgs : EventArgs
{
    public LanviRaTaskFailedEventArgs(LanviRaTaskKey key, bool isReceive, int error)
    {
        Key = key;
        IsReceive = isReceive;
        Error = error;
    }

    public LanviRaTaskKey Key { get; }
    public bool IsReceive { get; }
    public int Error { get; }
}

public sealed class LanviRaTaskInfoUpdatedEventArgs : EventArgs
{
    public LanviRaTaskInfoUpdatedEventArgs(LanviRaTaskKey key, int fileCount, string filePath)
    {
        Key = key;
        FileCount = fileCount;
        FilePath = filePath;
    }

    public LanviRaTaskKey Key { get; }
    public int FileCount { get; }
    public string FilePath { get; }
}

public sealed class LanviRaCurrentTaskUpdatedEventArgs : EventArgs
{
    public LanviRaCurrentTaskUpdatedEventArgs(LanviRaTaskInfo task, LanviRaTaskState state)
    {
        Task = task;
        State = state;
    }

    public LanviRaTaskInfo Task { get; }
    public LanviRaTaskState State { get; }
}

public sealed class LanviRaNotStartedTaskRemovedEventArgs : EventArgs
{
    public LanviRaNotStartedTaskRemovedEventArgs(LanviRaDevice device)
    {
        Device = device;
    }

    public LanviRaDevice Device { get; }
}

public sealed class LanviRaReceivingStatusChangedEventArgs : EventArgs
{
    public LanviRaReceivingStatusChangedEventArgs(bool isReceiving)
    {
        IsReceiving = isReceiving;
    }

    public bool IsReceiving { get; }
}

public sealed class LanviRaMenuSelectionEventArgs : EventArgs
{
    public LanviRaMenuSelectionEventArgs(LanviRaMenuSelection selection)
    {
        Selection = selection;
    }

    public LanviRaMenuSelection Selection { get; }
}

public sealed class LanviRaDialogRequestedEventArgs : EventArgs
{
    public LanviRaDialogRequestedEventArgs(LanviRaDialogType dialogType, string deviceId)
    {
        DialogType = dialogType;
        DeviceId = deviceId;
    }

    public LanviRaDialogType DialogType { get; }
    public string DeviceId { get; }
}

internal static class LanviRaProtocol
{
    /// <summary>
    /// Accepts decimal or hex IDs. A string counts as hex if it has a 0x prefix or contains any
    /// letter a to f, so "ff" parses as 255 while "12" stays decimal 12 rather than hex 18.
    /// </summary>
    internal static bool TryParseRpcDeviceId(string? value, out uint deviceId)
    {
        deviceId = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string trimmed = value.Trim();
        bool hasHexPrefix = trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        bool isHex = hasHexPrefix || trimmed.Any(character => character is >= 'a' and <= 'f' or >= 'A' and <= 'F');
        if (hasHexPrefix)
        {
            // The prefix must be cut because AllowHexSpecifier does not accept a leading 0x; a
            // bare "0x" leaves an empty string, which fails to parse.
            trimmed = trimmed[2..];
        }

        // NumberStyles.None admits plain digits only, so a sign such as in "-1" fails; surrounding
        // whitespace was already trimmed.
        System.Globalization.NumberStyles style = isHex
            ? System.Globalization.NumberStyles.AllowHexSpecifier
            : System.Globalization.NumberStyles.None;
        return uint.TryParse(trimmed, style, System.Globalization.CultureInfo.InvariantCulture, out deviceId);
    }

    internal static string GetRpcDeviceId(LanviRaDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Writes the ID with the invariant culture, a form TryParseRpcDeviceId reads back as
        // decimal.
        return device.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static JsonObject CreateSendTaskFromMenuParameters(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("互传设备 ID 不能为空。", nameof(deviceId));
        }

        return new JsonObject
        {
            ["deviceId"] = deviceId
        };
    }

    /// <summary>
    /// Values are copied as given; a null deviceId becomes a property with a JSON null value rather
    /// than being left out.
    /// </summary>
    internal static JsonObject CreateReceiveTaskParameters(
        int taskId,
        string? deviceId,
        int fileCount,
        int nounce,
        int channel)
    {
        return new JsonObject
        {
            ["taskId"] = taskId,
            ["deviceId"] = deviceId,
            ["fileCount"] = fileCount,
            ["nounce"] = nounce,
            ["channel"] = channel
        };
    }

    internal static LanviRaTaskInfo ParseTask(System.Text.Json.JsonElement task)
    {
        if (task.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            // A non-object payload yields a default-constructed task instead of an exception, so
            // callers see a task with no ID.
            return new LanviRaTaskInfo();
        }

        var files = new List<LanviRaFileInfo>();
        if (task.TryGetProperty("files", out var filesElement) &&
            filesElement.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var file in filesElement.EnumerateArray())
            {
                // Non-object array entries are skipped, so Files can be shorter than the array and
                // may differ from FileCount.
                if (file.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    continue;
                }

                files.Add(new LanviRaFileInfo(
                    ReadString(file, "fileName"),
                    ReadBoolean(file, "isLivePhoto")));
            }
        }

        // FoundByLyra is true if any of three alternative flags is truthy; a missing taskType
        // defaults to 2, which ParseTaskType maps to None rather than Send (0) or Receive (1).
        return new LanviRaTaskInfo
        {
            DeviceId = ReadString(task, "deviceId"),
            TaskId = ReadInt32(task, "taskId"),
            FileCount = ReadInt32(task, "fileCount"),
            DeviceType = ReadInt32(task, "deviceType"),
            FoundByLyra = ReadBoolean(task, "foundByLyra")
                || ReadBoolean(task, "foundByLyraBroadcast")
                || ReadBoolean(task, "foundByLyraService"),
            DeviceName = ReadString(task, "deviceName"),
            FilePath = ReadString(task, "filePath"),
            ReceiveDirectory = ReadString(task, "receiveDirectory"),
            ReceiveFilePath = ReadString(task, "receiveFilePath"),
            Nounce = ReadInt32(task, "nounce"),
            Channel = ReadInt32(task, "channel"),
            TaskType = ParseTaskType(ReadInt32(task, "taskType", 2)),
            FilesTotalSize = ReadInt64(task, "filesTotalSize"),
            Files = files,
            ThumbnailPath = ReadString(task, "thumbnailPath")
        };
    }

    internal static LanviRaMenuSelection? ParseMenuSelection(System.Text.Json.JsonElement parameters)
    {
        if (parameters.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        // The name is trimmed before the blank check, and a selection without a usable name is
        // dropped entirely.
        string fileName = ReadString(parameters, "fileName").Trim();
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        // filesTotalSize stays null only when the property is absent; a present but unparsable or
        // negative value becomes 0, so "not reported" stays distinct from "reported as zero or
        // invalid".
        long? filesTotalSize = parameters.TryGetProperty("filesTotalSize", out _)
            ? Math.Max(0L, ReadInt64(parameters, "filesTotalSize"))
            : null;
        // fileCount is clamped at zero, so a negative count never reaches the selection.
        return new LanviRaMenuSelection(
            fileName,
            Math.Max(0, ReadInt32(parameters, "fileCount")),
            ReadBoolean(parameters, "folder"),
            filesTotalSize);
    }

    internal static LanviRaTaskType ParseTaskType(int value)
    {
        return value switch
        {
            0 => LanviRaTaskType.Send,
            1 => LanviRaTaskType.Receive,
            _ => LanviRaTaskType.None
        };
    }

    internal static LanviRaTaskState ParseTaskState(int value)
    {
        // Only 0 to 12 are cast to the enum; any other value, e.g. 13 or -1, maps to Unknown.
        return value is >= 0 and <= 12
            ? (LanviRaTaskState)value
            : LanviRaTaskState.Unknown;
    }

    private static string ReadString(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }

        // Non-string scalars become text: numbers keep their raw JSON text, so 12.0 stays "12.0",
        // and booleans become lowercase "true" or "false"; objects, arrays and null give an empty
        // string.
        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => value.GetString() ?? string.Empty,
            System.Text.Json.JsonValueKind.Number => value.GetRawText(),
            System.Text.Json.JsonValueKind.True => bool.TrueString.ToLowerInvariant(),
            System.Text.Json.JsonValueKind.False => bool.FalseString.ToLowerInvariant(),
            _ => string.Empty
        };
    }

    private static int ReadInt32(System.Text.Json.JsonElement element, string propertyName, int defaultValue = 0)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return defaultValue;
        }

        if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            // Integers beyond int range are clamped rather than rejected, e.g. 5000000000 becomes
            // int.MaxValue; fractional numbers fail both tries and fall through to the default.
            if (value.TryGetInt32(out int intValue))
            {
                return intValue;
            }

            if (value.TryGetInt64(out long longValue))
            {
                return (int)Math.Clamp(longValue, int.MinValue, int.MaxValue);
            }
        }

        // Numeric strings are accepted too, using int.TryParse's default integer style and current
        // culture, so both "42" and " 42 " parse.
        if (value.ValueKind == System.Text.Json.JsonValueKind.String &&
            int.TryParse(value.GetString(), out int parsed))
        {
            return parsed;
        }

        return defaultValue;
    }

    private static long ReadInt64(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return 0;
        }

        // Unlike ReadInt32 there is no clamping and no caller default: anything not representable
        // as a long, including fractions, yields 0.
        if (value.ValueKind == System.Text.Json.JsonValueKind.Number &&
            value.TryGetInt64(out long numberValue))
        {
            return numberValue;
        }

        return value.ValueKind == System.Text.Json.JsonValueKind.String &&
            long.TryParse(value.GetString(), out long parsed)
                ? parsed
                : 0;
    }

    private static bool ReadBoolean(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return false;
        }

        // Numbers count as true when nonzero. Strings accept "true" or "false" in any case, or an
        // integer, so "1" is true and "0" is false. A number outside int range, or any other text,
        // is false.
        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Number
                when value.TryGetInt32(out int numberValue) => numberValue != 0,
            System.Text.Json.JsonValueKind.String when bool.TryParse(value.GetString(), out bool stringValue) => stringValue,
            System.Text.Json.JsonValueKind.String when int.TryParse(value.GetString(), out int numericString) => numericString != 0,
            _ => false
        };
    }
}
