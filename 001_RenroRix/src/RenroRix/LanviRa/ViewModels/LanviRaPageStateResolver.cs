/*
 * Reduces host, feature, radio and device-count inputs to one page exception state. The checks run
 * in a fixed order, so the first failing condition decides the result.
 */
namespace RenroRix.LanviRa.ViewModels;

// 页面状态独立于控件事件，按固定优先级计算。
internal static class LanviRaPageStateResolver
{
    // 只有明确关闭的开关才视为不可用；没有设备时仍处于搜索状态。
    internal static LanviRaExceptionState Resolve(
        bool hostConnected,
        bool? featureEnabled,
        bool? combinedRadioState,
        bool? wifiState,
        bool? bluetoothState,
        int deviceCount)
    {
        if (!hostConnected)
        {
            return LanviRaExceptionState.ServiceDisconnected;
        }

        if (featureEnabled == false)
        {
            return LanviRaExceptionState.FeatureDisabled;
        }

        // A null radio flag means unknown and passes. Any single radio reported as false yields
        // RadioOff, even when devices are present.
        if (combinedRadioState == false ||
            wifiState == false ||
            bluetoothState == false)
        {
            return LanviRaExceptionState.RadioOff;
        }

        // A negative count is treated the same as zero.
        if (deviceCount <= 0)
        {
            return LanviRaExceptionState.Searching;
        }

        return LanviRaExceptionState.None;
    }
}
