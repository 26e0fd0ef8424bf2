/*
 * Tracks one repair run over a fixed set of hardware IDs. Begin seeds a pending set, and each
 * Observe call moves one pending ID into a single outcome (success, failure, BIOS-pending or
 * deferred). A one-time summary is produced as soon as the pending set empties. Successful
 * outcomes also raise a persisted repair count in the injected store, which is carried over only
 * while the store is in the RepairEnd state. Complete closes the run by deferring whatever is
 * still pending and then resets all in-memory state; every mutator takes the same lock.
 */
namespace RenroRix.Settings;

/// <summary>
/// 首页一键修复结果摘要。计数始终以后端规范化后的唯一硬件项为准，
/// 不接受前端传入的汇总数，也不按展示行数或重复 hardware_id 累加。
/// </summary>
public sealed record DriverRepairSummary(
    int SuccessCount,
    int FailedCount,
    int RestartRequiredCount,
    int BiosPendingCount,
    int DeferredCount);

/// <summary>
/// 累积一次首页驱动一键修复的唯一硬件项结果。
///
/// 该累加器不会把 pending_reboot 解释为“安装后必然需要额外重启”，
/// 只记录组件明确上报的状态。
/// </summary>
public sealed class DriverHomePageRepairAccumulator
{
    private const string BiosPendingStatus = "waiting_bios";

    /// <summary>
    /// Every entry here also appears in TerminalStatuses, which is checked first; a terminal status
    /// not listed here counts as a failure.
    /// </summary>
    private static readonly HashSet<string> SuccessStatuses = new(StringComparer.Ordinal)
    {
        "installed",
        "pending_reboot",
        "repair_success",
        "update_success",
        "enable_success",
    };

    private static readonly HashSet<string> TerminalStatuses = new(StringComparer.Ordinal)
    {
        "fetch_failed",
        "download_failed",
        "install_failed",
        "repair_failed",
        "update_failed",
        "enable_failed",
        "canceled",
        "offline",
        "installed",
        "pending_reboot",
        "repair_success",
        "update_success",
        "enable_success",
    };

    /// <summary>
    /// Checked before TerminalStatuses in ObserveCore; waiting_bios goes to the BIOS-pending set
    /// and any other entry here goes to the deferred set.
    /// </summary>
    private static readonly HashSet<string> SeparatelyHandledStatuses = new(StringComparer.Ordinal)
    {
        "waiting_bios",
        "waiting_firmware",
    };

    private readonly IDriverHomePageValueStore _store;
    private readonly object _sync = new();
    /// <summary>
    /// IDs from Begin that are not yet settled; an event counts only if it removes its ID from
    /// here, so repeated events for one ID count once.
    /// </summary>
    private readonly HashSet<string> _pendingHardwareIds = new(StringComparer.Ordinal);
    /// <summary>
    /// IDs that have already raised the stored repair count during this run.
    /// </summary>
    private readonly HashSet<string> _countedHardwareIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _restartRequiredHardwareIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _biosPendingHardwareIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _deferredHardwareIds = new(StringComparer.Ordinal);

    private int _successCount;
    private int _failedCount;
    /// <summary>
    /// Set once a summary is handed out, so later events in the same run get no second summary.
    /// </summary>
    private bool _summaryPublished;

    public DriverHomePageRepairAccumulator(IDriverHomePageValueStore store)
    {
        _store = store;
    }

    /// <summary>
    /// BIOS 与固件等待状态单独计入等待/延后项，不记为修复成功或失败。
    /// </summary>
    public static bool IsSeparatelyHandledStatus(string status) =>
        SeparatelyHandledStatuses.Contains(status);

    /// <summary>
    /// 替换当前运行的计数基线。硬件 ID 不在新的待处理集合中的事件
    /// 会被 <see cref="ObserveCore"/> 忽略，不会影响新的累计计数。
    /// </summary>
    public void Begin(IEnumerable<string> hardwareIds)
    {
        ArgumentNullException.ThrowIfNull(hardwareIds);

        lock (_sync)
        {
            ResetCore();
            // Blank IDs are dropped and the set collapses duplicates, so Begin(["a","a"," "])
            // leaves one pending item.
            foreach (var hardwareId in hardwareIds.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                _pendingHardwareIds.Add(hardwareId);
            }
        }
    }

    /// <summary>
    /// 观察任一项修复状态。返回值表示本次事件是否命中了未处理的唯一硬件项。
    /// </summary>
    public bool Observe(string hardwareId, string status) =>
        ObserveCore(hardwareId, status, restartRequired: null, out _);

    /// <summary>
    /// 观察任一项修复状态，并返回完整活动运行的终态摘要（命中且未发布最终摘要时）。
    /// restartRequired 是仅对成功项采纳的当前事件提示；未知时不计入重启需求，
    /// 只提升为“已修复”。
    /// </summary>
    public DriverRepairSummary? Observe(string hardwareId, string status, bool? restartRequired) =>
        ObserveCore(hardwareId, status, restartRequired, out var summary) ? summary : null;

    private bool ObserveCore(string hardwareId, string status, bool? restartRequired, out DriverRepairSummary? summary)
    {
        summary = null;
        if (string.IsNullOrWhiteSpace(hardwareId))
        {
            return false;
        }

        lock (_sync)
        {
            // Waiting statuses are not terminal but still settle the item, so they are handled
            // before the terminal check.
            if (IsSeparatelyHandledStatus(status))
            {
                if (!_pendingHardwareIds.Remove(hardwareId))
                {
                    return false;
                }

                if (status == BiosPendingStatus)
                {
                    _biosPendingHardwareIds.Add(hardwareId);
                }
                else
                {
                    _deferredHardwareIds.Add(hardwareId);
                }

                TryPublishSummary(out summary);
                return true;
            }

            // Unknown or in-progress statuses leave the item pending and return false.
            if (!TerminalStatuses.Contains(status))
            {
                return false;
            }
            if (!_pendingHardwareIds.Remove(hardwareId))
            {
                return false;
            }

            var success = SuccessStatuses.Contains(status);
            if (success)
            {
                _successCount++;
                // A null or false hint adds nothing to the restart count; the item still counts as
                // a success.
                if (restartRequired == true)
                {
                    _restartRequiredHardwareIds.Add(hardwareId);
                }
            }
            else
            {
                _failedCount++;
            }

            var current = _store.Load();
            // If the store holds any other state, counting starts again from 0 instead of carrying
            // that value over.
            var repairCount = current.State == DriverHomePageState.RepairEnd ? current.Value : 0;
            if (success && _countedHardwareIds.Add(hardwareId))
            {
                // checked makes an overflow throw OverflowException before Save runs, instead of
                // wrapping to a negative count.
                repairCount = checked(repairCount + 1);
            }

            // Failures also save, which moves the store into RepairEnd with its count unchanged.
            _store.Save(DriverHomePageState.RepairEnd, repairCount);
            TryPublishSummary(out summary);
            return true;
        }
    }

    private bool TryPublishSummary(out DriverRepairSummary? summary)
    {
        summary = null;
        // Example: after Begin(["a","b"]), a "installed" event with restartRequired true publishes
        // nothing because b is pending; a "waiting_bios" event for b then yields (1, 0, 1, 1, 0).
        if (_summaryPublished || _pendingHardwareIds.Count != 0)
        {
            return false;
        }

        // Nothing recorded, for example Begin with no IDs followed by Complete, yields no summary.
        if (_successCount + _failedCount + _biosPendingHardwareIds.Count + _deferredHardwareIds.Count == 0)
        {
            return false;
        }

        _summaryPublished = true;
        summary = new DriverRepairSummary(
            _successCount,
            _failedCount,
            _restartRequiredHardwareIds.Count,
            _biosPendingHardwareIds.Count,
            _deferredHardwareIds.Count);
        return true;
    }

    /// <summary>
    /// 提交当前统计。此时尚未终态上报的项按延后项处理，不记为失败。
    /// </summary>
    public long Complete(out DriverRepairSummary? summary)
    {
        lock (_sync)
        {
            // Unsettled items become deferred rather than failed, so a summary can still be
            // published here when no event emptied the pending set.
            foreach (var hardwareId in _pendingHardwareIds)
            {
                _deferredHardwareIds.Add(hardwareId);
            }
            _pendingHardwareIds.Clear();

            // summary stays null if one was already published earlier in this run.
            TryPublishSummary(out summary);

            // After this reset, Observe calls find nothing pending until the next Begin.
            ResetCore();
            // 进入修复结束态，沿用已累计的完成量。
            var current = _store.Load();
            // Returns 0 and saves 0 when the store was not already in RepairEnd.
            var finalValue = current.State == DriverHomePageState.RepairEnd ? current.Value : 0L;
            _store.Save(DriverHomePageState.RepairEnd, finalValue);
            return finalValue;
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            ResetCore();
        }
    }

    /// <summary>
    /// Clears only in-memory state; the stored value is left as it is.
    /// </summary>
    private void ResetCore()
    {
        _pendingHardwareIds.Clear();
        _countedHardwareIds.Clear();
        _restartRequiredHardwareIds.Clear();
        _biosPendingHardwareIds.Clear();
        _deferredHardwareIds.Clear();
        _successCount = 0;
        _failedCount = 0;
        _summaryPublished = false;
    }
}
