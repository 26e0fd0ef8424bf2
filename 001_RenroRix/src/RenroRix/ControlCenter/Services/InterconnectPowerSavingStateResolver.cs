using System.Collections.Generic;
using System.Windows.Forms;
using RenroRix.ControlCenter.Models;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// 解析跨设备互通节能默认值。
/// </summary>
internal static class InterconnectPowerSavingStateResolver
{
    private const string PowerSavingModeFeatureKey = "powerSavingMode";

    /// <summary>
    /// 从 SmartShare 功能设置快照中读取节能功能开关。
    /// </summary>
    /// <param name="featureEnabledStates">功能标识到启用状态的映射。</param>
    /// <returns>配置存在时返回启用状态；否则返回 <see langword="null"/>。</returns>
    internal static bool? Resolve(IReadOnlyDictionary<string, bool> featureEnabledStates)
    {
        // Null means the key is absent, which is different from an explicit false.
        return featureEnabledStates.TryGetValue(
                PowerSavingModeFeatureKey,
                out var powerSavingEnabled)
            ? powerSavingEnabled
            : null;
    }

    /// <summary>
    /// 将 Windows 电源线状态转换为交流供电状态。
    /// </summary>
    /// <param name="powerLineStatus">Windows 电源线供电状态。</param>
    /// <returns>离线返回 <see langword="false"/>，在线返回 <see langword="true"/>，其他状态返回 <see langword="null"/>。</returns>
    internal static bool? ResolveAcPowerConnected(PowerLineStatus powerLineStatus)
    {
        return powerLineStatus switch
        {
            PowerLineStatus.Offline => false,
            PowerLineStatus.Online => true,
            _ => null,
        };
    }

    /// <summary>
    /// 判断节能初始化快照是否仍然代表最新本地操作。
    /// </summary>
    /// <param name="queryStartVersion">查询开始时记录的本地操作版本。</param>
    /// <param name="currentVersion">应用返回结果前的当前版本。</param>
    /// <returns>版本未变化时返回 <see langword="true"/>。</returns>
    internal static bool ShouldApplyInitialAcPowerState(long queryStartVersion, long currentVersion)
    {
        // A version change means a local operation happened during the query, so the older result
        // must not overwrite it.
        return queryStartVersion == currentVersion;
    }

    /// <summary>
    /// 解析节能开关的实际可用状态。
    /// </summary>
    /// <param name="userPreference">用户长续航模式偏好。</param>
    /// <param name="isAcPowerConnected">交流供电状态。</param>
    /// <param name="performanceMode">当前性能模式。</param>
    /// <returns>交流供电时返回 <see langword="false"/>。</returns>
    internal static bool? ResolveEffectiveState(
        bool? userPreference,
        bool? isAcPowerConnected,
        PerformanceModeValue? performanceMode)
    {
        // The order matters. Unknown power gives null, and AC power gives false regardless of
        // preference. On battery, a true preference wins. Otherwise both values must be known, and
        // the mode decides, so preference false with LongBatteryLife still gives true.
        if (isAcPowerConnected is null)
        {
            return null;
        }

        if (isAcPowerConnected.Value)
        {
            return false;
        }

        if (userPreference == true)
        {
            return true;
        }

        if (userPreference is null || performanceMode is null)
        {
            return null;
        }

        return performanceMode.Value == PerformanceModeValue.LongBatteryLife;
    }
}
